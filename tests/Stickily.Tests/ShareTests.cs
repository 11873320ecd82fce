using Stickily.Services;

namespace Stickily.Tests;

/// <summary>The share sheet's client as SyncService carries it, against the stand-in that keeps the links.</summary>
[Collection("stickily")]
public sealed class ShareTests
{
    [Fact]
    public async Task A_synced_stickis_link_is_shared_opened_to_editing_read_back_and_stopped()
    {
        var (_, license, sync, store) = await SignedIn.OpenAsync();
        var sticki = store.CreateSticki("Shared list", "milk");
        sync.Enabled = true;
        // Listing with sync on comes before sharing; an id the service never saw answers
        // NotSynced, as the last share call shows.
        await sync.ListStickisAsync();

        var on = await sync.Shares.ShareAsync(sticki.Id, allowEdit: false);
        // Sharing again with editing allowed keeps the same link: the read-back URL equals this
        // one.
        var editable = await sync.Shares.ShareAsync(sticki.Id, allowEdit: true);
        var read = await sync.Shares.GetAsync(sticki.Id);
        var stopped = await sync.Shares.StopAsync(sticki.Id);
        // After stopping, the read still returns a share, marked not shared.
        var after = await sync.Shares.GetAsync(sticki.Id);
        var unknown = await sync.Shares.ShareAsync(Guid.NewGuid().ToString(), allowEdit: false);
        await license.SignOutAsync();

        Assert.True(on.Share!.Shared);
        Assert.False(on.Share.AllowEdit);
        Assert.True(editable.Share!.AllowEdit);
        Assert.Equal((true, true, editable.Share.Url), (read.Share!.Shared, read.Share.AllowEdit, read.Share.Url));
        Assert.Equal(ShareOutcome.Ok, stopped.Outcome);
        Assert.False(after.Share!.Shared);
        Assert.Equal(ShareOutcome.NotSynced, unknown.Outcome);
    }
}
