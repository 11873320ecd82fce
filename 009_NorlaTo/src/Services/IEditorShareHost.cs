/*
 * Host contract for editor sharing: save state and path, per-path sync and upload lookups, cloud
 * ids, an Uploaded event, starting uploads and making a link.
 */
namespace NorlaTo.Services;

public interface IEditorShareHost
{
    bool CanShare { get; }
    bool HasUnsavedChanges { get; }
    string CurrentPath { get; }

    bool IsRecordedForSync(string path);
    bool IsUploaded(string path);
    string CloudIdFor(string path);
    Task<string> FindUploadedCloudIdAsync(string path);
    Task<string> SaveAsync();

    event Action<string, string> Uploaded;

    void KickUploads();
    Task<CloudLibraryService.CloudResult<ShareLink>> CreateLinkAsync(string cloudId, ShareLinkDuration duration);
}
