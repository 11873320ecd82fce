using System.Net.Http.Headers;
using NorlaTo.Services;

namespace NorlaTo.Tests;

/// <summary>The cloud library and its share links against the stand-in, which keeps uploads and links.</summary>
[Collection(StandInServer.Collection)]
public sealed class LibraryTests(StandInServer server)
{
    private static CloudLibraryService Library(string token) =>
        new(_ => Task.FromResult(token), () => "tester", () => true, new HttpClient());

    [Fact]
    public async Task An_upload_is_listed_shared_revoked_and_deleted()
    {
        var token = await server.SignInAsync("library@lanvabex.test");
        await server.SetPaidAsync("library@lanvabex.test", true);
        // The upload goes over HTTP directly, outside the library service, so the listing reflects
        // what the server holds.
        var id = await UploadAsync(token, "Known scene.png");
        var library = Library(token);

        Assert.Contains((await library.ListAsync()).Items!, i => i.Id == id && i.FileName == "Known scene.png");
        var link = await library.CreateShareLinkAsync(id, ShareLinkDuration.OneDay);
        Assert.True(link.Ok, link.Error);
        // The share URL is fetched by a client with no token and must still serve the image type.
        Assert.Equal("image/png", (await new HttpClient().GetAsync(link.Value!.Url)).Content.Headers.ContentType?.MediaType);
        Assert.Contains((await library.ListAccountShareLinksAsync()).Value!, l => l.Token == link.Value.Token && l.ScreenshotId == id);

        // After a revoke the item's link list is empty. After a delete the item is gone from the
        // listing.
        Assert.True((await library.RevokeShareLinkAsync(id, link.Value.Token)).Ok);
        Assert.Empty((await library.ListShareLinksAsync(id)).Value!);
        Assert.True((await library.DeleteAsync(id)).Ok);
        Assert.DoesNotContain((await library.ListAsync()).Items!, i => i.Id == id);
    }

    [Fact]
    public async Task An_unpaid_account_is_told_the_library_needs_pro()
    {
        // An unpaid account gets Ok false, an empty Items list rather than null, and an error.
        var list = await Library(await server.SignInAsync("unpaid-library@lanvabex.test")).ListAsync();

        Assert.False(list.Ok);
        Assert.Empty(list.Items!);
        Assert.NotNull(list.Error);
    }

    private async Task<string> UploadAsync(string token, string name)
    {
        using var http = new HttpClient { BaseAddress = server.BaseUrl };
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        var image = new ByteArrayContent([0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10]);
        image.Headers.ContentType = new MediaTypeHeaderValue("image/png");
        // The file goes in the "image" part and its name again as a "fileName" field. The listing
        // later checks that name.
        var form = new MultipartFormDataContent { { image, "image", name }, { new StringContent(name), "fileName" } };
        var response = await http.PostAsync("/api/norlato/screenshots", form);
        response.EnsureSuccessStatusCode();
        return System.Text.Json.JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("id").GetString()!;
    }
}
