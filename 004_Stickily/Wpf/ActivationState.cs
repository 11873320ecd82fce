namespace Stickily.Views;

/// <summary>The stages the activation band shows, read from the manager's activation poll outcome.</summary>
public enum ActivationState
{
    Polling,
    Verified,
    Entitled,
    Failed,
    Abandoned,
}
