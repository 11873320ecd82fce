using Markdly.Services;

namespace Markdly.Tests;

/// <summary>The cloud library (CloudLibraryService, as MainWindowViewModel makes it) against the stand-in server.</summary>
[Collection("app")]
public sealed class CloudTests(StandInServer server)
{
    [Fact]
    public async Task A_document_goes_up_changes_and_comes_down_only_when_paid()
    {
        var token = await server.SignInAsync("cloud@lanvabex.test");
        var cloud = new CloudLibraryService(_ => Task.FromResult<string?>(token));

        // Before payment the refusal must carry 402 in StatusCode rather than come back as an
        // empty result.
        var refused = await Assert.ThrowsAsync<CloudLibraryException>(() => cloud.CreateAsync("# Unpaid", "Unpaid"));
        Assert.Equal(402, refused.StatusCode);

        await server.SetPaidAsync("cloud@lanvabex.test");
        var made = await cloud.CreateAsync("# Notes\n\none", "Notes");
        var changed = await cloud.UpdateAsync(made.Id, "# Notes\n\ntwo", made.Version, "Notes");
        // This reuses the version the first update already consumed, so the server must answer
        // with a conflict instead of overwriting "two".
        await Assert.ThrowsAsync<CloudConflictException>(() => cloud.UpdateAsync(made.Id, "stale", made.Version, null));

        Assert.Equal("# Notes\n\ntwo", (await cloud.GetAsync(made.Id)).Content);
        // The hash the server reports must equal Sha256Hex of the same text.
        Assert.Equal(CloudLibraryService.Sha256Hex("# Notes\n\ntwo"), changed.ContentSha256);
        Assert.Contains((await cloud.ListAsync()).Documents, d => d.Id == made.Id && d.Title == "Notes");
        await cloud.DeleteAsync(made.Id);
        Assert.Equal(404, (await Assert.ThrowsAsync<CloudLibraryException>(() => cloud.GetAsync(made.Id))).StatusCode);
    }

    [Fact]
    public async Task Signed_out_never_reaches_the_server()
        => await Assert.ThrowsAsync<CloudSignedOutException>(() => new CloudLibraryService(_ => Task.FromResult<string?>(null)).ListAsync());
}
