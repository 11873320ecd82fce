using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TaldaTo.ReviewMode;

/// <summary>
/// Whatever the cursor is resting on in the document: the visible text, what it claimed to
/// be, and where its heading sits in the document flow.
/// </summary>
public sealed record ReviewPinTarget(
	string Label = null,
	string Role = null,
	string Value = null,
	string Heading = null,
	bool InDocument = false);

/// <summary>
/// The window as the visible tab shows it: one full shot and the crop of every visible
/// unit, each beside its key.
/// </summary>
public sealed record ReviewCaptured(
	ReviewImage Window,
	double WindowWidth,
	double WindowHeight,
	IReadOnlyList<(string Key, ReviewImage Image)> Crops);

/// <summary>
/// A pin a reviewer dropped, in window coordinates.
/// </summary>
public sealed record ReviewPin(
	Guid Id,
	double X,
	double Y,
	string Text = "",
	string Label = null,
	string Role = null,
	string Value = null,
	string Heading = null,
	bool InDocument = false)
{
	/// <summary>
	/// Each call gets a fresh Guid and empty text. With no target, every target field stays null
	/// and InDocument is false.
	/// </summary>
	public static ReviewPin At(double x, double y, ReviewPinTarget under = null) =>
		new(Guid.NewGuid(), x, y, "",
			under?.Label, under?.Role, under?.Value, under?.Heading,
			under?.InDocument ?? false);
}

/// <summary>
/// The image a pin was written over, copied into the draft as a file.
/// </summary>
public sealed record ReviewDraftImage(Guid Id, string File, string MimeType)
{
	/// <summary>
	/// Any MIME type other than JPEG or GIF, null included, maps to "png". Unknown formats still
	/// get a file extension and never throw.
	/// </summary>
	internal static string ExtensionFor(string mimeType) => mimeType switch
	{
		"image/jpeg" => "jpg",
		"image/gif" => "gif",
		_ => "png",
	};

	/// <summary>
	/// The extension is derived from MimeType, so only MimeType is serialized. This keeps the two
	/// values from disagreeing in a saved draft.
	/// </summary>
	[JsonIgnore]
	public string FileExtension => ExtensionFor(MimeType);
}
