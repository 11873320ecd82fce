using System.Text.Json;

namespace TaldaTo.ReviewMode;

/// <summary>
/// Where the feedback draft and its pictures wait on disk.
/// </summary>
/// <remarks>
/// One folder for the draft and the pictures beside it. The answer about
/// whether to show the review at sign-in (<see cref="ReviewShownSetting"/>) is a
/// file in <see cref="AppRoot"/>, not inside this folder, so Clear does not
/// delete it. Under `%LOCALAPPDATA%`, not Roaming: a draft and its pictures are
/// large and this machine's.
///
/// A folder per <c>appSlug</c>, not a path the host is offered: accepting one
/// from the host would hand a misbehaving host write access anywhere.
///
/// Nothing here throws for lack of disk: a draft that cannot be saved is a draft
/// that is not there, told about by <see cref="OnFailure"/>.
/// </remarks>
public sealed class ReviewDraftStore
{
    /// <summary>The fixed name of the draft file: the host never supplies it.</summary>
    private const string FileName = "draft.json";

    /// <summary>Told when a draft cannot be saved, read, or cleared. Default:
    /// ignored.</summary>
    public Action<string, Exception?> OnFailure { get; set; } = (_, _) => { };

    /// <summary>The folder the draft's files are kept in.</summary>
    public string Directory { get; }

    public ReviewDraftStore(string directory)
    {
        ArgumentException.ThrowIfNullOrEmpty(directory);
        Directory = directory;
    }

    /// <summary>
    /// An application's own folder for its review mode draft: one folder per
    /// <paramref name="appSlug"/>, so two Apps keep drafts of their own.
    /// </summary>
    public static string AppDirectory(string appSlug) =>
        System.IO.Path.Combine(ReviewDraftStore.AppRoot(appSlug), "Draft");

    /// <summary>The whole of this application's review mode on this computer:
    /// the draft and every answer kept about it, so that erasing it is one
    /// folder.</summary>
    public static string AppRoot(string appSlug) =>
        System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TaldaTo", "review-mode", appSlug);

    private string DraftPath => System.IO.Path.Combine(Directory, ReviewDraftStore.FileName);

    /// <summary>Where one picture's saved bytes are. Only the file name of the
    /// picture's reference is used, so it always lies inside the draft's
    /// folder.</summary>
    public string ImagePath(ReviewDraftImage image)
    {
        ArgumentNullException.ThrowIfNull(image);
        return System.IO.Path.Combine(Directory, System.IO.Path.GetFileName(image.File));
    }

    /// <summary>
    /// The saved draft, or <c>null</c> when there is none or the file will not
    /// read. A draft is never half-loaded.
    /// </summary>
    public ReviewDraft? Load()
    {
        byte[] content;
        try
        {
            if (!File.Exists(DraftPath))
            {
                return null;
            }

            // Read whole before parsing, so a file that changes on disk later does not affect a
            // draft already loaded.
            content = File.ReadAllBytes(DraftPath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            OnFailure("review draft unreadable; starting fresh", exception);
            return null;
        }

        try
        {
            // Validated as it loads, not trusted from the file: missing texts
            // become empty, and pictures whose files are gone are dropped.
            var draft = JsonSerializer.Deserialize(content, ReviewModeJsonContext.Default.ReviewDraft);
            // A file holding the JSON literal null deserializes to null and loads as no draft, the
            // same as a missing file.
            return draft is null
                ? null
                : draft with
                {
                    Title = draft.Title ?? "",
                    Text = draft.Text ?? "",
                    Pins = (draft.Pins ?? []).Where(static p => p is not null).Select(p => p with { Text = p.Text ?? "" }).ToList(),
                    Images = (draft.Images ?? []).Where(i =>
                        i is not null
                        && !string.IsNullOrEmpty(i.File)
                        && !string.IsNullOrEmpty(i.MimeType)
                        && File.Exists(ImagePath(i))).ToList(),
                };
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            OnFailure("review draft unreadable; starting fresh", exception);
            return null;
        }
    }

    /// <summary>
    /// Write <paramref name="draft"/> to the file it is loaded from — an
    /// <see cref="ReviewDraft.IsEmpty"/> draft clears it, and any picture no
    /// longer attached is removed with the file.
    /// </summary>
    public void Save(ReviewDraft draft)
    {
        ArgumentNullException.ThrowIfNull(draft);

        // An empty draft removes the whole folder, pictures included, rather than writing an empty
        // file.
        if (draft.IsEmpty)
        {
            Clear();
            return;
        }

        try
        {
            System.IO.Directory.CreateDirectory(Directory);
            var content = JsonSerializer.SerializeToUtf8Bytes(draft, ReviewModeJsonContext.Default.ReviewDraft);

            // Through a temporary file and a move, so a Save interrupted midway
            // cannot leave a half-written draft that loads as none at all.
            var temporary = DraftPath + ".tmp";
            // The temporary file sits in the same folder as the draft, so the move stays on one
            // volume and replaces the old file in one step.
            File.WriteAllBytes(temporary, content);
            File.Move(temporary, DraftPath, overwrite: true);

            // Strays are removed only after the new draft is in place; if the write throws, the
            // old pictures stay for the draft still on disk.
            RemoveStrayImages(new HashSet<string>(draft.Images.Select(static i => System.IO.Path.GetFileName(i.File)), StringComparer.Ordinal));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            OnFailure("review draft save failed", exception);
        }
    }

    /// <summary>
    /// Copy a picture's bytes into the draft's folder and return the reference
    /// to them. Null when they cannot be saved: the draft goes on without the
    /// picture.</summary>
    public ReviewDraftImage? AddImage(byte[] data, string mimeType)
    {
        ArgumentNullException.ThrowIfNull(data);

        // Built in two steps because the file name is derived from the new Id, e.g.
        // "3f2a...-....png" for image/png.
        var image = new ReviewDraftImage(Guid.NewGuid(), "", mimeType);
        image = image with { File = $"{image.Id:D}.{ReviewDraftImage.ExtensionFor(mimeType)}" };

        try
        {
            // The picture alone, beside the draft's file: the draft's file holds
            // only what is textual in it.
            System.IO.Directory.CreateDirectory(Directory);
            // ImagePath takes only the file name part, so the picture lands in Directory whatever
            // ExtensionFor returns.
            File.WriteAllBytes(ImagePath(image), data);
            return image;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            OnFailure("review picture save failed", exception);
            return null;
        }
    }

    /// <summary>The bytes a saved picture is stored as, or null when they are
    /// not there any more.</summary>
    public byte[]? ImageData(ReviewDraftImage image)
    {
        try
        {
            return File.ReadAllBytes(ImagePath(image));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A missing or locked picture gives null and is not reported through OnFailure, unlike
            // the draft file itself.
            return null;
        }
    }

    /// <summary>Delete the draft file — sent, or reset; its pictures go with
    /// the folder.</summary>
    public void Clear()
    {
        try
        {
            if (System.IO.Directory.Exists(Directory))
            {
                // Recursive delete takes the pictures and any left-over .tmp file with the draft;
                // settings.json lives one level up in AppRoot and survives.
                System.IO.Directory.Delete(Directory, recursive: true);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            OnFailure("review draft clear failed", exception);
        }
    }

    /// <summary>Remove, from the draft's folder, every picture file that no
    /// longer belongs to the draft, so older ones do not accumulate there. A
    /// file that cannot go is left, for the next time.</summary>
    private void RemoveStrayImages(HashSet<string> keeping)
    {
        try
        {
            foreach (var path in System.IO.Directory.EnumerateFiles(Directory))
            {
                var name = System.IO.Path.GetFileName(path);
                // draft.json itself is never a stray; a leftover draft.json.tmp is, and is deleted
                // here.
                if (name != ReviewDraftStore.FileName && !keeping.Contains(name))
                {
                    try
                    {
                        // Each file is tried on its own, so one locked picture does not stop the
                        // rest from going.
                        File.Delete(path);
                    }
                    catch (IOException)
                    {
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }
}
