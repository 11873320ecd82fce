using TalviDex;
using Gdk;
using Gtk;
using Stickily.ViewModels;

namespace Stickily.Gtk;

/// <summary>
/// A connection hold (slice 206): a named "hold" child, never a window. A
/// thin binding over <see cref="StickilyHoldPanel"/>; the retry / quit /
/// sign-in callbacks go to the view-model commands (<c>RetryHold</c>,
/// <c>Quit</c>, <c>SignInFromHold</c>).
/// </summary>
internal sealed class StickilyHoldView : Box
{
    private readonly StickilyFlowViewModel _vm;
    private readonly StickilyHoldPanel _panel;

    public StickilyHoldView(StickilyFlowViewModel vm)
        : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, Orientation.Vertical, 0);
        _vm = vm;
        Hexpand = true;
        Vexpand = true;

        _panel = new StickilyHoldPanel(vm.RetryHold, vm.Quit, vm.SignInFromHold);
        // Presents the current state at once, since only later changes arrive through
        // PropertyChanged.
        _panel.Present(vm.Hold);
        Append(_panel);

        vm.PropertyChanged += OnVmPropertyChanged;
        // Unsubscribes so the view model does not keep a destroyed view alive.
        OnDestroy += (_, _) => _vm.PropertyChanged -= OnVmPropertyChanged;
    }

    private void OnVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(StickilyFlowViewModel.Hold))
        {
            return;
        }

        // Handle on the next idle so the view model finishes its call first.
        UiDispatcher.Post(() => _panel.Present(_vm.Hold));
    }
}
