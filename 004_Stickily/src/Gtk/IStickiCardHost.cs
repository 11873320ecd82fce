namespace Stickily.Gtk;

/// <summary>
/// The contract a sticki card has with its host. Gestures pass the id of the
/// sticki they act on, so the host can apply each one to the right sticki.
/// </summary>
internal interface IStickiCardHost
{
    /// <summary>Held while the editor seeds its controls, so those writes are not treated as edits.</summary>
    bool SuppressEditorWrites { get; set; }

    /// <summary>
    /// TitleEdited and BodyEdited carry no id, unlike the gestures below.
    /// </summary>
    void TitleEdited(string title);
    void BodyEdited(string body);

    /// <summary>Expand this card's sticki.</summary>
    void Expand(string stickiId);

    /// <summary>Collapse a sticki that was expanded.</summary>
    void Collapse(string stickiId);

    /// <summary>Ask to delete this sticki.</summary>
    void RequestDelete(string stickiId, string title);

    /// <summary>Set a sticki's paper.</summary>
    void SetColor(string stickiId, string paperName);

    /// <summary>Toggle a sticki's pinned state.</summary>
    void TogglePin(string stickiId);

    /// <summary>Open a sticki's attached file.</summary>
    void OpenAttachment(string stickiId);

    /// <summary>Pick a file to attach to a sticki.</summary>
    void AttachFile(string stickiId);

    /// <summary>Share a sticki.</summary>
    void Share(string stickiId);
}
