using Gtk;
using NorlaTo.Models;
using NorlaTo.Views;

namespace NorlaTo.Gtk;

/// <summary>
/// The resident control surface when no tray carries the app: one button per capture
/// mode, text capture, recording start/stop, the library, the save folder and settings. Its
/// close button only hides it (the app wires that); every action goes through the app, so the
/// licence gate there applies.
/// </summary>
internal sealed class ControlWindow : ApplicationWindow
{
    private readonly NorlaToApp _app;
    private readonly Button _record;

    public ControlWindow(global::Gtk.Application application, NorlaToApp app)
        : base(Array.Empty<GObject.ConstructArgument>())
    {
        _app = app;
        Application = application;
        Title = "NorlaTo";
        Resizable = false;
        AddCssClass("norlato-root");

        var column = Box.New(Orientation.Vertical, 8);
        column.MarginStart = column.MarginEnd = 16;
        column.MarginTop = column.MarginBottom = 16;

        var title = Label.New("Take a screenshot");
        title.AddCssClass("h2");
        title.Xalign = 0;
        column.Append(title);

        var modes = Box.New(Orientation.Horizontal, 6);
        modes.Append(Action("Region", () => _ = _app.RunCaptureAsync(CaptureMode.Region)));
        modes.Append(Action("Window", () => _ = _app.RunCaptureAsync(CaptureMode.Window)));
        modes.Append(Action("Full screen", () => _ = _app.RunCaptureAsync(CaptureMode.Fullscreen)));
        modes.Append(Action("Scrolling", () => _ = _app.RunCaptureAsync(CaptureMode.Scroll)));
        column.Append(modes);

        var more = Box.New(Orientation.Horizontal, 6);
        more.Append(Action("Copy text", () => _ = _app.RunTextCaptureAsync()));
        _record = Action("Record screen", _app.ToggleRecording);
        more.Append(_record);
        more.Append(Action("Record region", _app.ToggleRecordingRegion));
        column.Append(more);

        var places = Box.New(Orientation.Horizontal, 6);
        places.Append(Action("Library", _app.ShowLibrary, "link"));
        places.Append(Action("Save folder", _app.OpenSaveFolder, "link"));
        places.Append(Action("Settings", () => _app.ShowSettings(SettingsTab.General), "link"));
        column.Append(places);

        SetChild(column);
        RefreshRecordingState();
    }

    /// <summary>The record button reads Stop while a recording runs.</summary>
    public void RefreshRecordingState() =>
        _record.SetLabel(_app.Recording?.IsRecording == true ? "Stop recording" : "Record screen");

    private static Button Action(string label, System.Action run, string css = "cta-default")
    {
        var button = Button.NewWithLabel(label);
        button.AddCssClass(css);
        button.OnClicked += (_, _) => run();
        return button;
    }
}
