namespace SayCopyPaste.Core;

public enum MicrophoneTestStage
{
	Idle,
	Listening,
	Hearing,
	Failed,
}

/// <summary>User-facing microphone-test copy.</summary>
public static class MicrophoneTestCopy
{
	public const string Idle = "Run a quick test to confirm SayCopyPaste hears this microphone. Nothing is recorded, saved or transcribed.";
	public const string Listening = "Listening — say something and watch the bar move.";
	public const string Hearing = "Picking up sound. This microphone is working.";
	public const string HeardNothing = "No sound reached SayCopyPaste. Check this microphone isn't muted or already in use by another app, then test again.";
	public const string InterruptedByDictation = "Test stopped because a dictation started. Run it again when you're finished.";
	public const string FailurePrefix = "Couldn't test this microphone.";
	public const string FailureWithoutDetail = "Couldn't test this microphone. Check that it's connected and not already in use by another app.";

	/// <summary>Builds the failure message from a raw error, or a generic one when there's nothing helpful to say.</summary>
	public static string Failure(string? detail)
	{
		// Null, empty or whitespace-only details get the generic message rather than a bare
		// prefix.
		if (string.IsNullOrWhiteSpace(detail))
		{
			return FailureWithoutDetail;
		}

		return $"{FailurePrefix} {detail.Trim()}";
	}
}

/// <summary>
/// The state of the microphone smoke test the settings screen runs. Pure logic on top of what the
/// capture engine reports — the window pushes levels in and reads the stage back.
/// </summary>
public sealed class MicrophoneTestModel
{
	/// <summary>How often the capture engine reports a level.</summary>
	public static readonly TimeSpan RefreshInterval = TimeSpan.FromMilliseconds(50);

	/// <summary>The level at or above which the microphone counts as "hearing" something.</summary>
	public const double SoundThreshold = 0.02;

	/// <summary>How quickly the meter drops back when the sound stops — it falls, it doesn't snap.</summary>
	public const double LevelRelease = 0.8;

	/// <summary>How long a test listens before giving up, so the microphone never stays open by accident.</summary>
	public static readonly TimeSpan SafetyStop = TimeSpan.FromSeconds(30);

	public MicrophoneTestStage Stage { get; private set; } = MicrophoneTestStage.Idle;

	/// <summary>The plain-language line under the meter.</summary>
	public string Message { get; private set; } = MicrophoneTestCopy.Idle;

	/// <summary>Eased down between pushes so the meter falls smoothly.</summary>
	public double Level { get; private set; }

	public bool IsRunning { get; private set; }

	/// <summary>When the current test began, for the safety stop.</summary>
	public DateTime StartedUtc { get; private set; }

	public void Start(DateTime? utcNow = null)
	{
		Stage = MicrophoneTestStage.Listening;
		Message = MicrophoneTestCopy.Listening;
		Level = 0;
		IsRunning = true;
		StartedUtc = utcNow ?? DateTime.UtcNow;
	}

	/// <summary>Pushes one level reading from the capture engine.</summary>
	public void Observe(double magnitude)
	{
		// Readings that arrive after the test has ended are dropped, so a late push can't revive
		// the meter or change the stage.
		if (!IsRunning)
		{
			return;
		}

		// NaN would poison Level through Math.Max, and negative readings have no meaning, so both
		// count as silence.
		if (double.IsNaN(magnitude) || magnitude < 0)
		{
			magnitude = 0;
		}

		// Peak-hold with decay: a louder reading jumps straight up, a quieter one lets the meter
		// fall by 20% per reading instead. Example: from 0.5 with silence, 0.4, 0.32, 0.256 at 50
		// ms steps.
		Level = Math.Max(magnitude, Level * LevelRelease);
		// Once Hearing is reached it is never reverted by later quiet readings, so a single loud
		// reading is enough to pass the test.
		if (magnitude >= SoundThreshold)
		{
			Stage = MicrophoneTestStage.Hearing;
			Message = MicrophoneTestCopy.Hearing;
		}
	}

	/// <summary>
	/// False once the test has ended, so the safety stop fires at most once per run.
	/// </summary>
	public bool SafetyStopDue(DateTime utcNow)
		=> IsRunning && utcNow - StartedUtc >= SafetyStop;

	/// <summary>The capture engine couldn't start, or the microphone stopped responding.</summary>
	public void Fail(string? detail)
	{
		Stage = MicrophoneTestStage.Failed;
		Message = MicrophoneTestCopy.Failure(detail);
		Level = 0;
		IsRunning = false;
	}

	/// <summary>Time ran out. If nothing was heard, the test failed.</summary>
	public void TimeOut()
	{
		// A test that heard sound keeps its success message when time runs out; only a silent run
		// is reported as failed.
		if (Stage != MicrophoneTestStage.Hearing)
		{
			Stage = MicrophoneTestStage.Failed;
			Message = MicrophoneTestCopy.HeardNothing;
		}

		Level = 0;
		IsRunning = false;
	}

	public void Stop()
	{
		// Stopping by hand after sound was heard leaves the success message showing; otherwise the
		// screen goes back to the idle prompt.
		if (Stage is not MicrophoneTestStage.Hearing)
		{
			Stage = MicrophoneTestStage.Idle;
			Message = MicrophoneTestCopy.Idle;
		}

		Level = 0;
		IsRunning = false;
	}

	/// <summary>Dictation beat the test to the microphone, so the test has to stop and explain itself.</summary>
	public void Interrupt(string message)
	{
		Stage = MicrophoneTestStage.Idle;
		// A blank message falls back to the idle prompt so the line under the meter is never
		// empty.
		Message = string.IsNullOrWhiteSpace(message) ? MicrophoneTestCopy.Idle : message;
		Level = 0;
		IsRunning = false;
	}

	public void Reset()
	{
		Stage = MicrophoneTestStage.Idle;
		Message = MicrophoneTestCopy.Idle;
		Level = 0;
		IsRunning = false;
	}
}
