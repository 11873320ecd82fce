/*
 * Holds an in-progress review (title, text, pins and images) as an immutable record and derives
 * the outgoing content from it. BodyForSending and PayloadPins build what is sent, and like
 * IsEmpty they are left out of JSON. After a send, AfterSending takes the sent snapshot away from
 * the current draft, so edits made in the meantime are kept. Equality compares the pin and image
 * lists by content, and AfterSending depends on that.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace TaldaTo.ReviewMode;

public sealed record ReviewDraft
{
    public string? AccountId { get; init; }

    public string Title { get; init; } = "";

    public string Text { get; init; } = "";

    public ReviewKind Kind { get; init; }

    public ReviewLane Lane { get; init; }

    public IReadOnlyList<ReviewPin> Pins { get; init; } = Array.Empty<ReviewPin>();

    public IReadOnlyList<ReviewDraftImage> Images { get; init; } = Array.Empty<ReviewDraftImage>();

    [JsonIgnore]
    public bool IsEmpty => string.IsNullOrWhiteSpace(Title) && string.IsNullOrWhiteSpace(Text) && Pins.Count == 0 && Images.Count == 0;

    [JsonIgnore]
    public string BodyForSending
    {
        get
        {
            // Typed text wins. Otherwise the body is a numbered list of the non-blank pin texts,
            // and each keeps its list position, so pins "a", " ", "b" give "1. a\n3. b".
            if (!string.IsNullOrWhiteSpace(Text)) return Text;
            var pinLines = Pins.Select((pin, i) => new { pin, i }).Where(p => p.pin.Text.Trim().Length > 0).Select(p => $"{p.i + 1}. {p.pin.Text.Trim()}");
            return string.Join("\n", pinLines);
        }
    }

    /// <summary>
    /// Pins are numbered from 1 in list order. Coordinates round half away from zero, so 2.5
    /// becomes 3, and a false InDocument becomes null.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<ReviewPinPayload> PayloadPins => Pins.Select((pin, i) => new ReviewPinPayload(
        Number: i + 1,
        X: Math.Round(pin.X, MidpointRounding.AwayFromZero),
        Y: Math.Round(pin.Y, MidpointRounding.AwayFromZero),
        Text: pin.Text,
        Label: pin.Label,
        Role: pin.Role,
        Value: pin.Value,
        Heading: pin.Heading,
        InDocument: pin.InDocument ? true : null
    )).ToList();

    public ReviewDraft AfterSending(ReviewDraft sent)
    {
        ArgumentNullException.ThrowIfNull(sent);
        // Kind goes back to its default, and a missing account is taken from the sent draft.
        var remainder = new ReviewDraft { AccountId = AccountId ?? sent.AccountId, Lane = Lane };
        // An identical draft means everything was sent. Otherwise a text or title still equal to
        // the sent one is cleared, and pins and images are removed by Id.
        if (Equals(sent)) return remainder;
        var sentPins = sent.Pins.Select(p => p.Id).ToHashSet();
        var sentImages = sent.Images.Select(i => i.Id).ToHashSet();
        return remainder with
        {
            Text = Text != sent.Text ? Text : "",
            Title = Title != sent.Title ? Title : "",
            Pins = Pins.Where(p => !sentPins.Contains(p.Id)).ToList(),
            Images = Images.Where(i => !sentImages.Contains(i.Id)).ToList()
        };
    }

    public bool Equals(ReviewDraft? other)
    {
        // Lists are compared element by element, not by reference.
        return other is not null
            && AccountId == other.AccountId
            && Title == other.Title
            && Text == other.Text
            && Kind == other.Kind
            && Lane == other.Lane
            && Pins.SequenceEqual(other.Pins)
            && Images.SequenceEqual(other.Images);
    }

    /// <summary>
    /// Only the list counts are hashed, and equal drafts share them, which keeps the hash
    /// consistent with Equals.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(AccountId, Title, Text, Kind, Lane, Pins.Count, Images.Count);
}
