using System.Net.Http.Headers;
using Gtk;
using NorlaTo.Gtk;
using NorlaTo.Models;
using NorlaTo.Services;
using NorlaTo.Services.Account;
using NorlaTo.Views;
using SkiaSharp;
using TaldaTo.OAuthClient;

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
        var id = await UploadAsync(token, "Known scene.png");
        var library = Library(token);

        Assert.Contains((await library.ListAsync()).Items!, i => i.Id == id && i.FileName == "Known scene.png");
        var link = await library.CreateShareLinkAsync(id, ShareLinkDuration.OneDay);
        Assert.True(link.Ok, link.Error);
        Assert.Equal("image/png", (await new HttpClient().GetAsync(link.Value!.Url)).Content.Headers.ContentType?.MediaType);
        Assert.Contains((await library.ListAccountShareLinksAsync()).Value!, l => l.Token == link.Value.Token && l.ScreenshotId == id);

        Assert.True((await library.RevokeShareLinkAsync(id, link.Value.Token)).Ok);
        Assert.Empty((await library.ListShareLinksAsync(id)).Value!);
        Assert.True((await library.DeleteAsync(id)).Ok);
        Assert.DoesNotContain((await library.ListAsync()).Items!, i => i.Id == id);
    }

    [Fact]
    public async Task An_unpaid_account_is_told_the_library_needs_pro()
    {
        var list = await Library(await server.SignInAsync("unpaid-library@lanvabex.test")).ListAsync();

        Assert.False(list.Ok);
        Assert.Empty(list.Items!);
        Assert.NotNull(list.Error);
    }

    [Fact]
    public async Task A_quiet_refresh_over_an_unchanged_cloud_listing_leaves_no_card_blank()
    {
        var account = await TaldaToService.CreateAsync(new LinuxFileStorage("norlato-library-test"), null, default);
        Assert.True(await account.SignInInteractiveAsync(ProviderHint.Email));
        await server.SetPaidAsync(account.Email!, true);
        var token = await server.SignInAsync(account.Email!);
        using var bitmap = new SKBitmap(64, 48);
        bitmap.Erase(SKColors.Teal);
        var png = bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray();
        for (var i = 0; i < 3; i++) await UploadAsync(token, $"Card {i}.png", png);

        global::Gtk.Module.Initialize();
        global::Gtk.Functions.Init();
        TalviDex.UiDispatcher.Initialize(action => GLib.Functions.IdleAdd(GLib.Constants.PRIORITY_DEFAULT_IDLE, () => { action(); return false; }));
        // The services the app's startup builds for a signed-in account, set as it sets them.
        var app = new NorlaToApp(global::Gtk.Application.New("dev.lanvabex.norlato.librarytest", Gio.ApplicationFlags.DefaultFlags));
        var settings = AppSettings.Load();
        foreach (var (name, service) in new (string, object)[] { ("Settings", settings), ("Account", account),
                     ("Files", new FileService(settings)), ("Sync", new SyncService(settings, account)),
                     ("SyncOutbox", new SyncOutbox(Path.GetTempFileName(), () => settings.SavePath)), ("CloudLibrary", new CloudLibraryService(account)) })
            typeof(NorlaToApp).GetProperty(name)!.SetValue(app, service);
        var window = new LibraryWindow(app);
        window.Present();
        Find<ToggleButton>(window, b => b.GetLabel() == "Cloud")!.Active = true;
        OnboardingTests.Pump(() => Find<Picture>(window, p => true) is not null);

        // What the window's return to focus and the timer run: the listing comes back unchanged.
        typeof(LibraryWindow).GetMethod("RefreshQuietly", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(window, null);
        var painted = OnboardingTests.Pump(() => Find<Picture>(window, p => p.GetPaintable() is null) is null);
        window.Destroy();

        Assert.True(painted);
    }

    private static T? Find<T>(Widget root, Func<T, bool> match) where T : Widget
    {
        if (root is T t && match(t)) return t;
        for (var child = root.GetFirstChild(); child is not null; child = child.GetNextSibling())
            if (Find(child, match) is { } found) return found;
        return null;
    }

    private async Task<string> UploadAsync(string token, string name, byte[]? png = null)
    {
        using var http = new HttpClient { BaseAddress = server.BaseUrl };
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        var image = new ByteArrayContent(png ?? [0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10]);
        image.Headers.ContentType = new MediaTypeHeaderValue("image/png");
        var form = new MultipartFormDataContent { { image, "image", name }, { new StringContent(name), "fileName" } };
        var response = await http.PostAsync("/api/norlato/screenshots", form);
        response.EnsureSuccessStatusCode();
        return System.Text.Json.JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("id").GetString()!;
    }
}
