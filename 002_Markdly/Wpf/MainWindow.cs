// Stands in for the WPF main window (src/MainWindow.cs, MainWindow.Cloud.cs: left out, their XAML and main
// code-behind are not in the repository): only the members the compiled screens call on it, each named in the README.
using System.Windows;

namespace Markdly;

public partial class MainWindow : Window
{
    /// <summary>Whether a document is open (the diagnostic stats' open-document count).</summary>
    public bool HasOpenDocument { get; set; }

    /// <summary>Settings changed an editor preference; the editors re-read them.</summary>
    public event Action? EditorPreferencesChanged;

    /// <summary>Settings changed the preview's look.</summary>
    public event Action? PreviewRefreshRequested;

    /// <summary>The offers sheet was asked for from this origin.</summary>
    public event Action<TaldaTo.Onboarding.OffersOrigin>? OffersSheetRequested;

    /// <summary>A status line was asked for.</summary>
    public event Action<string>? StatusRequested;

    public void ApplyEditorPreferences() => EditorPreferencesChanged?.Invoke();

    public void RefreshPreviewExternally() => PreviewRefreshRequested?.Invoke();

    public void ShowOffersSheet(TaldaTo.Onboarding.OffersOrigin origin) => OffersSheetRequested?.Invoke(origin);

    public void SetStatus(string message) => StatusRequested?.Invoke(message);
}
