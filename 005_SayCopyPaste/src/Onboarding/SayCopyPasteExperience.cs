using TaldaTo.Onboarding;
using TaldaTo.Offer;
using SayCopyPaste.Platform;
using SayCopyPaste.Platform.Linux;

namespace SayCopyPaste.Onboarding;

/// <summary>
/// SayCopyPaste's own first-run steps, written once so the onboarding window and the walkthrough
/// screens agree on them.
/// </summary>
internal static class SayCopyPasteExperience
{
    /// <summary>
    /// The window's headline promise, shown on the walkthrough through
    /// <see cref="OnboardingConfig.Promise"/>.
    /// </summary>
    public const string Promise = "Hold a key. Talk. It's on your clipboard.";

    /// <summary>
    /// What the window asks of you at step two.
    /// </summary>
    public const string GuidedAsk = "Click Record, say a sentence, then click Stop.";

    /// <summary>The anchor the guided step's callout points at: the window's big Record button.</summary>
    public const string RecordAnchorId = "record_now";

    /// <summary>The microphone step.</summary>
    public const string PermissionStepId = "microphone";

    /// <summary>The guided first-transcript step.</summary>
    public const string FirstTranscriptStepId = "first_transcript";

    /// <summary>
    /// <paramref name="preflight"/> is a snapshot taken before this call, so the steps are
    /// resolved against one consistent view of the machine.
    /// </summary>
    public static OnboardingConfig Config(HotkeyChoice hotkey, DictationPreflight preflight, object? lockup = null) => new()
    {
        AppSlug = "saycopypaste",
        AppName = "SayCopyPaste",
        Promise = Promise,
        ValueType = AppValueType.Rva,
        OfferSetupsOnDesktop = SayCopyPasteOffers.OfferSetupsOnDesktop,
        Lockup = lockup,
        Steps = Steps(hotkey, preflight),
    };

    /// <summary>
    /// Microphone first, then the guided record. The microphone step carries the preflight's
    /// explainer: which recorder this machine would use and whether a microphone is there.
    /// </summary>
    public static IReadOnlyList<ExperienceStep> Steps(HotkeyChoice hotkey, DictationPreflight preflight) =>
    [
        ExperienceStep.Permission(
            PermissionStepId,
            "Microphone on Linux",
            PermissionStepId,
            preflight.Explainer,
            true),
        ExperienceStep.Guided(
            FirstTranscriptStepId,
            "Start your first transcript",
            GuidedAsk,
            new AnchorRef(RecordAnchorId),
            FirstTranscriptStepId,
            new HotkeyRef(hotkey.DisplayName()),
            true),
        ];
}

/// <summary>
/// What the preflight found about this machine: the recorder it would use, whether a microphone
/// is there, and whether the global key is ready.
/// </summary>
internal sealed record DictationPreflight(
    string? Recorder,
    bool? HasInputDevice,
    bool? HotkeyReady)
{
    /// <summary>
    /// Whether first dictation can succeed: a recorder is installed and no probe reported a
    /// missing microphone.
    /// </summary>
    /// <remarks>An unknown input device does not block.</remarks>
    public bool Ready => Recorder is not null && HasInputDevice != false;

    /// <summary>
    /// What to tell someone about the recording tools, the microphone and the global key.
    /// </summary>
    public string Explainer
    {
        get
        {
            var lines = new List<string>();
            // The branches are exclusive: a missing recorder hides the microphone line, because
            // the device state matters only once something can record.
            if (Recorder is null)
            {
                lines.Add("Dictation records through your desktop's own audio tools, and none of them are installed yet. Install them:\n  " +
                          ToolResolver.InstallCommand(AudioPackages.Recording));
            }
            else if (HasInputDevice == false)
            {
                lines.Add($"Your recording tools are installed ({Recorder}), but no microphone is connected. Plug one in, then continue. You can pick which one to use later in Settings under General.");
            }
            else
            {
                lines.Add($"Nothing to set up. Your recording tools are installed ({Recorder}) and a microphone is available. Nobody is asked for permission on your behalf: your desktop hands audio straight to the app.");
            }

            // Only a known-false key adds the group instructions; null (not checked) adds nothing,
            // matching KeyLine's wording.
            if (HotkeyReady == false)
            {
                lines.Add("The global push-to-talk key reads your keyboard directly, which needs your user to be in the `input` group. Add it, then log out and back in:\n  sudo usermod -aG input $USER\n\nYou do not need it for this next step; the Record button works either way.");
            }

            lines.Add("Audio is sent for transcription and then discarded. Only the text is kept, and only when saving is on.");
            // Paragraphs are separated by a blank line; the install command and usermod lines sit
            // inside their paragraph after a single newline and an indent.
            return string.Join("\n\n", lines);
        }
    }

    /// <summary>
    /// Resolves the snapshot against this machine's recorders, its input devices (only when
    /// <c>pactl</c> is there; a probe that throws reads as unknown) and the <c>input</c> group.
    /// </summary>
    public static DictationPreflight Inspect(IAudioCapture audio)
    {
        // The first recorder found in preference order wins, so a machine with both pw-record and
        // ffmpeg reports pw-record; null when none is on the path.
        var recorder = AudioPackages.Recorders.FirstOrDefault(ToolResolver.IsAvailable);
        bool? hasInputDevice = null;
        // Without pactl the device probe is skipped and HasInputDevice stays null (unknown), which
        // Ready treats as not blocking.
        if (ToolResolver.IsAvailable("pactl"))
        {
            // An empty device list means a known missing microphone (false), which does block; a
            // throwing probe means unknown (null), which does not.
            try { hasInputDevice = audio.EnumerateInputDevices().Count > 0; } catch { hasInputDevice = null; }
        }

        return new(
            Recorder: recorder,
            HasInputDevice: hasInputDevice,
            HotkeyReady: ToolResolver.IsInGroup("input"));
    }
}
