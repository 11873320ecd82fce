/*
 * Welcome screen text, plus GetStarted, which only raises GetStartedRequested for a subscriber to
 * act on.
 */
using System;

namespace Diskaroo.ViewModels;

public sealed class WelcomeViewModel : ViewModelBase
{
    public string AppName => "Diskaroo";

    /// <summary>The benefit in one line.</summary>
    public string Promise => $"See what's eating your disk.";

    public event Action? GetStartedRequested;

    public void GetStarted() => GetStartedRequested?.Invoke();
}
