using System.Text.Json;

namespace Diskaroo.Services;

/// <summary>
/// Where the onboarding window stands, kept across launches so a relaunch resumes it: the step shown, the user's
/// choice, and an account action in flight (trial, checkout, restore) with the stage it reached ("auth" while
/// sign-in comes first). Saved as JSON beside the preferences; deleted when onboarding completes.
/// </summary>
public sealed class OnboardingState
{
    private static string FilePath => Path.Combine(Constants.ConfigDir, "onboarding-state.json");

    public string CurrentStep { get; set; } = "welcome";
    public string? UserChoice { get; set; }
    public string? PendingAction { get; set; }
    public string? PendingActionStage { get; set; }

    /// <summary>The saved state, or a fresh one; <paramref name="resumed"/> tells which.</summary>
    public static OnboardingState LoadOrCreate(out bool resumed)
    {
        try
        {
            if (File.Exists(FilePath) && JsonSerializer.Deserialize<OnboardingState>(File.ReadAllText(FilePath)) is { } saved)
            {
                resumed = true;
                return saved;
            }
        }
        catch
        {
            // unreadable — start over
        }
        resumed = false;
        return new OnboardingState();
    }

    public void MarkStep(string step)
    {
        CurrentStep = step;
        Save();
    }

    /// <summary>Records the user's choice and the action it starts at <paramref name="stage"/> (both "" for none).</summary>
    public void MarkChoice(string choice, string action, string stage)
    {
        UserChoice = choice;
        PendingAction = string.IsNullOrEmpty(action) ? null : action;
        PendingActionStage = string.IsNullOrEmpty(stage) ? null : stage;
        Save();
    }

    public void MarkPendingAction(string action, string stage)
    {
        PendingAction = action;
        PendingActionStage = stage;
        Save();
    }

    public void ClearPendingAction()
    {
        PendingAction = null;
        PendingActionStage = null;
        Save();
    }

    /// <summary>Deletes the saved state; <see cref="UserChoice"/> stays readable for the completion event.</summary>
    public void CompleteAndClear()
    {
        PendingAction = null;
        PendingActionStage = null;
        try { File.Delete(FilePath); }
        catch { }
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Constants.ConfigDir);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
        }
        catch
        {
            // persistence is best-effort
        }
    }
}
