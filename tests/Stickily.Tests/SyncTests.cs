using System.Net;
using System.Net.Http.Headers;
using Stickily.Services;
using Stickily.Utilities;

namespace Stickily.Tests;

/// <summary>Cloud sync of a Sticki's file, against the stand-in that keeps the uploaded bytes.</summary>
[Collection("stickily")]
public sealed class SyncTests
{
    /// <summary>The store's remote-attachment delete joined to SyncService as the App joins it: the removed file is
    /// gone from the service, not only from this device.</summary>
    [Fact]
    public async Task Removing_an_uploaded_attachment_removes_it_at_the_service()
    {
        var (_, license, sync, store) = await SignedIn.OpenAsync();
        var removed = new TaskCompletionSource();
        store.OnDeleteRemoteAttachment = id => _ = sync.DeleteRemoteAttachmentAsync(id).ContinueWith(_ => removed.SetResult());
        var sticki = store.CreateSticki("Receipt");
        var file = Path.Combine(Directory.CreateTempSubdirectory("attach-").FullName, "receipt.txt");
        File.WriteAllText(file, "paid");
        store.AttachFile(sticki.Id, file);
        sync.Enabled = true;
        await sync.ListStickisAsync();

        var uploaded = await AttachmentStatusAsync(license, sticki.Id);
        store.RemoveAttachment(sticki.Id);
        await removed.Task.WaitAsync(TimeSpan.FromSeconds(20));
        var after = await AttachmentStatusAsync(license, sticki.Id);
        await license.SignOutAsync();

        Assert.Equal((HttpStatusCode.OK, HttpStatusCode.NotFound), (uploaded, after));
    }

    private static async Task<HttpStatusCode> AttachmentStatusAsync(LicenseService license, string id)
    {
        using var http = new HttpClient();
        using var request = new HttpRequestMessage(HttpMethod.Get, $"{Constants.SyncServerUrl}/api/stickily/stickis/{id}/attachment");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", license.BearerToken);
        using var response = await http.SendAsync(request);
        return response.StatusCode;
    }
}
