using Stickily.Models;
using Stickily.Services;

namespace Stickily.Tests;

/// <summary>The notes store over the licence service as StickilyApp joins them, against the unpaid stand-in.</summary>
[Collection("stickily")]
public sealed class StickiStoreTests
{
    /// <summary>
    /// Each test gets its own temporary folder, so no store sees notes left by another test.
    /// </summary>
    private async Task<(LicenseService License, string Folder)> OpenAsync()
    {
        var settings = AppSettings.Load();
        var license = await LicenseService.CreateAsync(settings, new DeviceService(settings), new TalviDex.LinuxFileStorage("stickily"));
        return (license, Directory.CreateTempSubdirectory("store-").FullName);
    }

    [Fact]
    public async Task Free_tier_holds_one_sticki_and_refuses_the_next()
    {
        var (license, folder) = await OpenAsync();
        Assert.False(license.IsPro);
        var store = new StickiStore(license, folder);
        store.CreateSticki("first");

        // The refusal leaves nothing behind; the store still holds exactly the first note.
        var refused = Assert.Throws<StickiStoreException>(() => store.CreateSticki("second"));

        Assert.Equal(StickiStoreErrorKind.StickiLimitReached, refused.Kind);
        Assert.Single(store.Stickis);
    }

    [Fact]
    public async Task A_note_comes_back_from_disk_as_it_was_left()
    {
        var (license, folder) = await OpenAsync();
        var store = new StickiStore(license, folder);
        var sticki = store.CreateSticki();
        store.UpdateTitle(sticki.Id, "Groceries");
        store.UpdateText(sticki.Id, "milk, eggs");
        // The colour is stored by its theme name, "mint".
        store.UpdateColor(sticki.Id, StickiTheme.Name(StickiTheme.Paper.Mint));
        store.SetPinned(sticki.Id, true);

        // A second store over the same folder reads the notes back from disk; Single also proves
        // nothing was duplicated.
        var back = Assert.Single(new StickiStore(license, folder).Stickis);

        Assert.Equal((sticki.Id, "Groceries", "milk, eggs", "mint", true), (back.Id, back.Title, back.Text, back.Color, back.Pinned));
    }

    [Fact]
    public async Task Free_tier_refuses_a_file_over_its_size_and_one_that_would_overrun_the_storage()
    {
        var (license, folder) = await OpenAsync();
        var store = new StickiStore(license, folder);
        var sticki = store.CreateSticki();
        var big = Path.Combine(folder, "big.bin");
        // One byte over the per-file maximum.
        File.WriteAllBytes(big, new byte[StickiStore.FreeMaxFileBytes + 1]);
        var fits = Path.Combine(folder, "fits.bin");
        // Exactly at the maximum, so its refusal below can only come from the storage limit.
        File.WriteAllBytes(fits, new byte[StickiStore.FreeMaxFileBytes]);
        // Text of FreeStorageLimitBytes − FreeMaxFileBytes + 1 characters, so with fits.bin added
        // the total is one over the limit.
        store.UpdateText(sticki.Id, new string('x', (int)(StickiStore.FreeStorageLimitBytes - StickiStore.FreeMaxFileBytes + 1)));

        var tooLarge = Assert.Throws<StickiStoreException>(() => store.AttachFile(sticki.Id, big));
        var overQuota = Assert.Throws<StickiStoreException>(() => store.AttachFile(sticki.Id, fits));

        Assert.Equal((StickiStoreErrorKind.FileTooLarge, StickiStoreErrorKind.StorageQuotaExceeded), (tooLarge.Kind, overQuota.Kind));
        // Neither refused file is attached.
        Assert.Null(store.FindById(sticki.Id)!.Attachment);
    }
}
