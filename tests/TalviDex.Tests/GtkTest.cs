using Gtk;

namespace TalviDex.Tests;

/// <summary>GTK is started once; every widget test runs in this one collection, one at a time.</summary>
[CollectionDefinition("gtk", DisableParallelization = true)]
public sealed class GtkCollection : ICollectionFixture<GtkSession>;

public sealed class GtkSession
{
    public GtkSession()
    {
        Gtk.Module.Initialize();
        Gtk.Functions.Init();
        // As the apps' Program.cs do: posted work runs as a one-shot GLib idle source.
        UiDispatcher.Initialize(action => GLib.Functions.IdleAdd(GLib.Constants.PRIORITY_DEFAULT_IDLE, () => { action(); return false; }));
    }

    /// <summary>Runs the default main context until the condition holds or ten seconds pass.</summary>
    public static bool Pump(Func<bool> until)
    {
        var end = DateTime.UtcNow.AddSeconds(10);
        while (!until() && DateTime.UtcNow < end)
            GLib.MainContext.Default().Iteration(false);
        return until();
    }

    /// <summary>Opens the widget in a window of its own, as the apps' screens are shown.</summary>
    public static Window Open(Widget widget)
    {
        var window = Window.New();
        window.SetChild(widget);
        window.Present();
        Pump(() => widget.GetMapped());
        return window;
    }

    /// <summary>Clicks as a keyboard activation does: GTK emits clicked once the press animation ends.</summary>
    public static void Click(Button? button)
    {
        Assert.NotNull(button);
        var clicked = false;
        void OnClicked(Button sender, EventArgs args) => clicked = true;
        button.OnClicked += OnClicked;
        Assert.True(button.Activate());
        Pump(() => clicked);
        button.OnClicked -= OnClicked;
    }

    /// <summary>Finds the first button under root whose label is the given text.</summary>
    public static Button? FindButton(Widget root, string label)
    {
        if (root is Button b && b.GetLabel() == label) return b;
        for (var child = root.GetFirstChild(); child is not null; child = child.GetNextSibling())
            if (FindButton(child, label) is { } found) return found;
        return null;
    }

    /// <summary>Whether a label with the text is shown (itself and all its ancestors visible).</summary>
    public static bool Shows(Widget root, string text)
    {
        if (!root.Visible) return false;
        if (root is Label l && l.GetText() == text) return true;
        for (var child = root.GetFirstChild(); child is not null; child = child.GetNextSibling())
            if (Shows(child, text)) return true;
        return false;
    }
}
