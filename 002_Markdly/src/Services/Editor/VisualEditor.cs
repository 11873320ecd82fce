using System.Text.Json.Serialization;

namespace Markdly.Services.Editor;

/// <summary>
/// One message that crossed the bridge from the visual editor's JavaScript - the
/// parsed shape of the JSON the editor page posts. <c>type</c> names what happened,
/// <c>version</c> is the bridge contract it spoke, and the rest are the fields that
/// particular message carries; each kind fills in its own handful and leaves the
/// others <c>null</c>.
/// </summary>
internal sealed record VisualEditorMessage
{
	/// <summary>What happened on the page.</summary>
	[JsonPropertyName("type")]
	public string Type { get; init; } = string.Empty;

	/// <summary>The bridge contract the page spoke.</summary>
	[JsonPropertyName("version")]
	public string Version { get; init; }

	/// <summary>The page's text, for messages that carry it.</summary>
	[JsonPropertyName("text")]
	public string Text { get; init; }

	/// <summary>
	/// The page's count of local text edits this message reflects, compared against
	/// the host's last known revision before the message is adopted.
	/// </summary>
	[JsonPropertyName("revision")]
	public long? Revision { get; init; }

	/// <summary>The start of a range on the page.</summary>
	[JsonPropertyName("from")]
	public int? From { get; init; }

	/// <summary>The end of a range on the page.</summary>
	[JsonPropertyName("to")]
	public int? To { get; init; }

	/// <summary>A line position.</summary>
	[JsonPropertyName("line")]
	public int? Line { get; init; }

	/// <summary>A column position.</summary>
	[JsonPropertyName("column")]
	public int? Column { get; init; }

	/// <summary>A fractional position.</summary>
	[JsonPropertyName("fraction")]
	public double? Fraction { get; init; }

	/// <summary>Whether the page has focus.</summary>
	[JsonPropertyName("focused")]
	public bool? Focused { get; init; }

	/// <summary>A link target.</summary>
	[JsonPropertyName("href")]
	public string Href { get; init; }

	/// <summary>The modifier held with the message's action.</summary>
	[JsonPropertyName("modifier")]
	public string Modifier { get; init; }

	/// <summary>Whether the page can undo.</summary>
	[JsonPropertyName("canUndo")]
	public bool? CanUndo { get; init; }

	/// <summary>Whether the page can redo.</summary>
	[JsonPropertyName("canRedo")]
	public bool? CanRedo { get; init; }

	/// <summary>The level of a logged message.</summary>
	[JsonPropertyName("level")]
	public string Level { get; init; }

	/// <summary>The text of a logged message.</summary>
	[JsonPropertyName("message")]
	public string Message { get; init; }
}

/// <summary>
/// The visual editor's text rules as plain state: did the page announce itself, which
/// text is the host sending, which revision did the page confirm, and may a message be
/// accepted as the document changing. Kept separate from the WebKit control because
/// "the page finished loading" and "a message arrived" each hit the control on their
/// own, late and out of order, and only the rules here keep them from corrupting each
/// other: stale old-revision changes cannot clobber newer text.
/// </summary>
internal sealed class VisualEditorSync
{
	/// <summary>setText calls WebKit has not finished yet.</summary>
	private int _setTextInFlight;

	/// <summary>The revision of the visual editor's last local text change.</summary>
	public long EditorRevision { get; private set; }

	/// <summary>Whether the page said it was ready. Until it has, text is only recorded, not sent.</summary>
	public bool IsReady { get; private set; }

	/// <summary>The page's process exited: start over against a fresh page, so the
	/// stored revision resets, nothing counts as in flight and the page must announce
	/// itself again. Without this, the next message about grown text would be rejected
	/// unless it carried a revision past the dead page's.</summary>
	public void Restart(string text)
	{
		// A null from a dying page is stored as empty text, so the next BeginSetText compares
		// against a real string.
		HostText = text ?? string.Empty;
		EditorRevision = 0;
		// Replies to setText calls sent to the dead page never arrive, so leaving this counter
		// raised would make AcceptChange reject every change from the new page.
		_setTextInFlight = 0;
		IsReady = false;
	}

	/// <summary>The page says it has finished bootstrapping: pending text may flush.</summary>
	public void MarkReady() => IsReady = true;

	/// <summary>
	/// The host wants the page to show <paramref name="text"/>. Records it as the
	/// host's text whether or not it is deliverable yet - so a message arriving before
	/// the ready message still differs from it - and says whether the caller should
	/// perform the load now: only for new text on a page that is already bootstrapped.
	/// </summary>
	public bool BeginSetText(string text)
	{
		// Null is treated as empty text, so a null after empty text counts as no change and
		// nothing is sent.
		text ??= string.Empty;
		// Identical text is neither recorded nor sent, and the in-flight count is not raised. This
		// keeps a change the page just reported from being echoed back as a setText.
		if (string.Equals(text, HostText, StringComparison.Ordinal)) return false;
		HostText = text;
		// Before the ready message the text is only recorded. The caller sends HostText once the
		// page is ready, so nothing is counted as in flight until then.
		if (!IsReady) return false;
		_setTextInFlight++;
		return true;
	}

	/// <summary>A setText finished; the page reports the revision it settled on.</summary>
	public void EndSetText(long? revision)
	{
		// The count never goes below zero, so an extra or late completion cannot leave a negative
		// count that would let changes through while a setText is still pending.
		_setTextInFlight = Math.Max(0, _setTextInFlight - 1);
		// EditorRevision only moves forward. A page reporting 3 after the host has seen 5 leaves
		// it at 5.
		if (revision is { } landed && landed > EditorRevision) EditorRevision = landed;
	}

	/// <summary>
	/// Whether a "change" message with this text and revision is safe to adopt as the
	/// document: it must carry text and a revision newer than the last one seen, and
	/// no setText may still be in flight. Anything else is a stale round trip and
	/// stays ignored.
	/// </summary>
	public bool AcceptChange(string text, long? revision)
	{
		if (text is null || revision is not { } landed) return false;
		// While a setText is pending, the page's change may describe the text it is about to
		// overwrite. A revision equal to or below the last one seen is a repeat or an older
		// message, such as revision 4 arriving after 5.
		if (_setTextInFlight > 0 || landed <= EditorRevision) return false;
		// Adopting the change also sets HostText, so a later BeginSetText with this same text is a
		// no-op.
		EditorRevision = landed;
		HostText = text;
		return true;
	}

	/// <summary>The text the host has sent, through whatever transport.</summary>
	public string HostText { get; private set; } = string.Empty;
}
