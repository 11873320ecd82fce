using TaldaTo.Onboarding;

namespace Markdly.Onboarding;

/// <summary>
/// Markdly's teaching steps, ordered around the document editor.
/// </summary>
/// <remarks>
/// These are opinions about teaching markdown, so they live in Markdly
/// rather than in the account library that drives the mechanics.
/// TaldaTo ships no steps of its own, so Markdly builds its
/// experience here from its own choices.
/// </remarks>
public static class MarkdlyExperience
{
    /// <summary>
    /// What the welcome surface promises once, up front, in place of a
    /// checklist that counts off afterwards. Only the interactive steps
    /// below are then announced as a live "Step X of Y".
    /// </summary>
    public const string Promise = "Markdown, beautifully. Everywhere you write.";

    /// <summary>
    /// Step ids are the keys progress is stored under, so renaming one makes an account that
    /// finished it see that step again.
    /// </summary>
    public const string BoldStepId = "bold-word";
    public const string PreviewStepId = "preview-tab";
    public const string SplitStepId = "split-tab";
    public const string CloudStepId = "cloud-upload";

    /// <summary>
    /// The anchor id of the editor the steps point at. A Markdly choice
    /// like every anchor below: step ids and anchor ids live on this side
    /// of the host contract, out of TaldaTo.
    /// </summary>
    public const string EditorAnchorId = "markdly.editor";

    /// <summary>The Bold button in the editor toolbar.</summary>
    public const string BoldAnchorId = "markdly.bold-button";

    /// <summary>The Preview tab in the view switcher.</summary>
    public const string PreviewAnchorId = "markdly.view-preview";

    /// <summary>The Split view tab in the view switcher.</summary>
    public const string SplitAnchorId = "markdly.view-split";

    /// <summary>The upload action on the editor's library sheet.</summary>
    public const string CloudAnchorId = "markdly.cloud-button";

    /// <summary>
    /// The on-device signal that only the editor's Bold action produces,
    /// named on this side for the same reason the anchors are.
    /// </summary>
    public const string BoldSignal = "markdly_bold";

    /// <summary>The signal raised when the writer switches to the Preview (Visual) view.</summary>
    public const string PreviewViewSignal = "markdly_view_preview";

    /// <summary>The signal raised when the writer switches to the Split view.</summary>
    public const string SplitViewSignal = "markdly_view_split";

    /// <summary>
    /// The word the Bold step points at. The host selects it for the
    /// writer before the step asks for the Bold button.
    /// </summary>
    public const string BoldWord = "ordinary";

    /// <summary>
    /// The pinned welcome document's resource name inside the Markdly.App
    /// assembly. <see cref="WelcomeDocSha256"/> is the contract that keeps
    /// the bundled copies identical.
    /// </summary>
    public const string WelcomeDocResourceName = "Welcome to Markd.ly.md";

    /// <summary>
    /// The SHA-256 of the welcome document's bytes as shipped (UTF-8
    /// without BOM, LF endings, single trailing newline). A document is
    /// only a seed when its bytes hash to this, so personal content never
    /// qualifies no matter what it is named.
    /// </summary>
    public const string WelcomeDocSha256 = "2554fa257bb4513f1be0076900942e3dd19a4c1c7d5ace9deacfe7c59581c760";

    /// <summary>
    /// The highlight's corner radius around Markdly's own anchors,
    /// chosen alongside the ids above.
    /// </summary>
    public const double HighlightCornerRadius = 8;

    /// <summary>
    /// The success lines are shown in place on the step's own callout once its signal arrives,
    /// after the step is met.
    /// </summary>
    public const string BoldSuccess = "That is bold. Two asterisks on each side.";
    public const string PreviewSuccess = "That is your document, finished.";
    public const string SplitSuccess = "Write on the left, read on the right.";
    public const string CloudSuccess = "Open it on any other device.";

    /// <summary>
    /// Order matters: progress is announced as "Step X of Y" in list order, and Bold comes first
    /// because the host preselects its word on the seed document. The cloud step waits on
    /// "first_cloud_upload", a signal these constants do not name.
    /// </summary>
    public static IReadOnlyList<ExperienceStep> BuildSteps()
        =>
        [
            ExperienceStep.Guided(
                BoldStepId,
                title: "Make a word bold",
                ask: $"We selected the word \"{BoldWord}\" for you. Click Bold to mark it up.",
                anchor: new AnchorRef(BoldAnchorId),
                completionSignal: BoldSignal,
                successMessage: BoldSuccess),

            ExperienceStep.Guided(
                PreviewStepId,
                title: "The Visual tab",
                ask: "Visual is the finished document, with every mark turned into formatting. You can write in it too.",
                anchor: new AnchorRef(PreviewAnchorId),
                completionSignal: PreviewViewSignal,
                successMessage: PreviewSuccess),

            ExperienceStep.Guided(
                SplitStepId,
                title: "The Split view tab",
                ask: "Split view puts the markdown and the finished document side by side. Write in either one.",
                anchor: new AnchorRef(SplitAnchorId),
                completionSignal: SplitViewSignal,
                successMessage: SplitSuccess),

            ExperienceStep.Guided(
                CloudStepId,
                title: "Add it to your cloud library",
                ask: "Put this document in your library so it opens on your other devices.",
                anchor: new AnchorRef(CloudAnchorId),
                completionSignal: "first_cloud_upload",
                successMessage: CloudSuccess),
        ];

    /// <summary>The account library's onboarding setup for Markdly: its identity, promise and steps.</summary>
    public static OnboardingConfig Config(object? lockup = null) => new()
    {
        AppSlug = "markdly",
        AppName = "Markdly",
        Promise = Promise,
        Lockup = lockup,
        Steps = BuildSteps(),
    };

    /// <summary>Markdly's own anchors get the rounded highlight; any other anchor a square one.</summary>
    public static double CornerRadiusFor(string anchorId) =>
        anchorId.StartsWith("markdly.", System.StringComparison.Ordinal) ? HighlightCornerRadius : 0;

    /// <summary>The signal that choosing a view mode fires for the view steps; null for other modes.</summary>
    public static string? SignalForViewMode(string viewMode) => viewMode switch
    {
        Utilities.ViewModeNames.Visual => PreviewViewSignal,
        Utilities.ViewModeNames.Split => SplitViewSignal,
        _ => null,
    };

    /// <summary>
    /// The view a step starts from: the Markdown source, where Bold works and where the Visual tab
    /// is there to be clicked. Null leaves the view as it is (the Split step keeps the Visual view just chosen).
    /// </summary>
    public static string? ViewModeFor(string? stepId) => stepId switch
    {
        BoldStepId or PreviewStepId => Utilities.ViewModeNames.Markdown,
        _ => null,
    };

    /// <summary>
    /// Steps whose task needs no further action from the writer, so they
    /// hold a Continue open instead. Switching to the
    /// view is itself the task — waiting for a later edit that a writer
    /// who opened the view without touching it may never make is what
    /// stranded them there.
    /// </summary>
    public static bool ShowsContinueImmediately(string stepId)
        => string.Equals(stepId, PreviewStepId, System.StringComparison.Ordinal)
            || string.Equals(stepId, SplitStepId, System.StringComparison.Ordinal);

    /// <summary>
    /// How long the welcome document may be on its way from the bundle
    /// while the document surface holds back from arming its tour.
    /// If the seed never surfaces, onboarding is not
    /// held hostage: after this the tour carries on regardless.
    /// </summary>
    public static readonly TimeSpan WelcomeDocReadTimeout = TimeSpan.FromSeconds(20);

    /// <summary>
    /// How long the seed must sit unchanged before editing begins.
    /// The first document edit ends the welcome
    /// takeover, which would otherwise rip the windows away under the
    /// tour's very first shortcut tap.
    /// </summary>
    public static readonly TimeSpan FirstEditQuietPeriod = TimeSpan.FromSeconds(2.5);
}
