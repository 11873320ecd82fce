using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using NorlaTo.Models;
using NorlaTo.Services.Account;
using NorlaTo.Utilities;

namespace NorlaTo.Services;

/// <summary>
/// Cloud sync for the signed-in account: uploads captures queued in the <see cref="SyncOutbox"/>,
/// pushes a capture to the phone's clipboard slot, reads the phone's slot, and registers this
/// device. Uploading needs a signed-in account with Pro and sync switched on.
/// </summary>
public sealed class SyncService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(2) };

    private readonly AppSettings _settings;
    private readonly TaldaToService _account;
    private SyncState _state;
    private bool _deviceRegistered;
    private CloudLibraryService? _cloud;

    public SyncService(AppSettings settings, TaldaToService account)
    {
        _settings = settings;
        _account = account;
    }

    /// <summary>Fires when <see cref="State"/> changes; on whichever thread the change landed.</summary>
    public event Action? StateChanged;

    public SyncState State
    {
        get => _state;
        private set
        {
            if (_state == value) return;
            _state = value;
            StateChanged?.Invoke();
        }
    }

    public SyncOutbox? Outbox { get; set; }

    public bool IsSyncEnabled => _settings.CloudSyncEnabled;

    public string? CurrentAccountId => _account.TaldaToId;

    /// <summary>Uploads run only signed in, with Pro, with sync on.</summary>
    public bool CanUploadNow => _account.IsSignedIn && _account.HasActivePro && IsSyncEnabled;

    public bool ShouldSendCapturesToPhone => _settings.SendCapturesToPhone && CanUploadNow;

    /// <summary>Paid users get sync turned on, unless they turned it off themselves.</summary>
    public void AutoEnableOnProActivation()
    {
        if (_settings.CloudSyncEnabled || _settings.CloudSyncEnabledExplicitlySet) return;
        _settings.CloudSyncEnabled = true;
        _settings.Save();
        Log.Info("Cloud sync turned on for an active Pro entitlement.", "sync");
    }

    /// <summary>Tells the server this install exists (id and name); once per signed-in session.</summary>
    public async Task RegisterDeviceAsync()
    {
        if (_deviceRegistered || !_account.IsSignedIn) return;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, CloudRequests.Base.Replace("/screenshots", "/devices"))
            {
                Content = JsonContentOf(new
                {
                    deviceId = _settings.DeviceId, deviceName = Environment.MachineName, platform = "linux",
                    appVersion = Constants.Version,
                }),
            };
            using var response = await SendAuthorizedAsync(request, CancellationToken.None).ConfigureAwait(false);
            _deviceRegistered = response.IsSuccessStatusCode;
            if (!_deviceRegistered) Log.Info($"Device registration answered {(int)response.StatusCode}.", "sync");
        }
        catch (Exception ex)
        {
            Log.Info($"Device registration failed: {ex.GetType().Name}", "sync");
        }
    }

    /// <summary>Sign-out: the next account registers this device again.</summary>
    public void ResetDeviceRegistration()
    {
        _deviceRegistered = false;
        State = SyncState.SignedOut;
    }

    /// <summary>Uploads one outbox record's image; the cloud id comes back on success.</summary>
    public async Task<(UploadOutcome Outcome, string? CloudId)> UploadForOutboxAsync(SyncOutboxRecord record, byte[] bytes)
    {
        if (!_account.IsSignedIn) { State = SyncState.SignedOut; return (UploadOutcome.AuthFailure, null); }
        if (!_account.HasActivePro) { State = SyncState.NeedsPro; return (UploadOutcome.Skipped, null); }
        State = SyncState.Syncing;
        try
        {
            var name = CloudRequests.SanitizeUploadFileName(record.FileName, record.Format);
            var content = new MultipartFormDataContent();
            var image = new ByteArrayContent(bytes);
            image.Headers.ContentType = new MediaTypeHeaderValue(record.Format == "jpeg" ? "image/jpeg" : "image/png");
            AddQuotedPart(content, "image", image, name);
            AddQuotedPart(content, "captureId", new StringContent(record.CaptureId));
            AddQuotedPart(content, "taldato_id", new StringContent(record.AccountId));
            AddQuotedPart(content, "deviceId", new StringContent(record.DeviceId));
            AddQuotedPart(content, "fileName", new StringContent(name));
            AddQuotedPart(content, "width", new StringContent(record.Width.ToString(CultureInfo.InvariantCulture)));
            AddQuotedPart(content, "height", new StringContent(record.Height.ToString(CultureInfo.InvariantCulture)));
            AddQuotedPart(content, "format", new StringContent(record.Format));
            AddQuotedPart(content, "captureMode", new StringContent(record.CaptureMode));
            AddQuotedPart(content, "capturedAt", new StringContent(record.CapturedAt.ToString(CultureInfo.InvariantCulture)));
            using var request = new HttpRequestMessage(HttpMethod.Post, CloudRequests.Base) { Content = content };
            using var response = await SendAuthorizedAsync(request, CancellationToken.None).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            var status = (int)response.StatusCode;
            if (response.IsSuccessStatusCode)
            {
                State = SyncState.Ok;
                return (UploadOutcome.Success, ReadId(body) ?? record.CaptureId);
            }
            var error = CloudRequests.ParseServerError(body);
            (State, var outcome) = status switch
            {
                401 or 403 => (SyncState.SignedOut, UploadOutcome.AuthFailure),
                413 or 507 => (SyncState.StorageFull, UploadOutcome.StorageFull),
                402 => (SyncState.NeedsPro, UploadOutcome.PermanentFailure),
                _ when error == "storage_full" => (SyncState.StorageFull, UploadOutcome.StorageFull),
                >= 500 or 408 or 429 => (SyncState.ServerError, UploadOutcome.TransientFailure),
                _ => (SyncState.ServerError, UploadOutcome.PermanentFailure),
            };
            return (outcome, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            State = SyncState.Offline;
            return (UploadOutcome.TransientFailure, null);
        }
    }

    /// <summary>Puts a saved capture into the account's clipboard slot, for the phone to pick up.</summary>
    public async Task<bool> PushToClipboardAsync(string path)
    {
        try
        {
            var bytes = await File.ReadAllBytesAsync(path).ConfigureAwait(false);
            if (bytes.LongLength > CloudRequests.ClipboardMaxBytes || CurrentAccountId is not { } account) return false;
            var format = path.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase)
                ? "jpeg" : "png";
            var (width, height) = ImageSize(bytes);
            using var request = CloudRequests.ClipboardPut(bytes, format, width, height, Path.GetFileName(path),
                account, _settings.DeviceId, Environment.MachineName);
            request.RequestUri = new Uri(ApiClient.ClipboardBaseUrl);
            using var response = await SendAuthorizedAsync(request, CancellationToken.None).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) Log.Info($"Clipboard push answered {(int)response.StatusCode}.", "sync");
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            Log.Info($"Clipboard push failed: {ex.GetType().Name}", "sync");
            return false;
        }
    }

    /// <summary>The newest item the phone put in the slot after <paramref name="since"/>.</summary>
    public async Task<PhoneClipboardResponse> FetchPhoneClipboardAsync(long since, CancellationToken ct)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, PhoneClipboardReceive.RequestUri(since));
            using var response = await SendAuthorizedAsync(request, ct).ConfigureAwait(false);
            return await PhoneClipboardResponse.ReadAsync(response, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            return PhoneClipboardResponse.NoAnswer;
        }
    }

    // ---- The account's cloud screenshots (the Windows library window), through
    // CloudLibraryService. Each answers null/false on failure.

    private CloudLibraryService Cloud => _cloud ??= new CloudLibraryService(_account);

    /// <summary>
    /// The newest <paramref name="limit"/> screenshots of the cloud library; null when it could not be read.
    /// The list call has no cursor, so one answer is the whole list: <see cref="ScreenshotList.NextCursor"/> stays
    /// null and the caller's <paramref name="cursor"/> never asks for a further page.
    /// </summary>
    public async Task<ScreenshotList?> ListScreenshotsAsync(string? cursor, int limit)
    {
        var list = await Cloud.ListAsync(limit).ConfigureAwait(false);
        return list.Ok ? new ScreenshotList(list.Items!.Select(i => new ScreenshotSummary(i.Id, i.FileName, 0, 0)).ToList(), null) : null;
    }

    public Task<byte[]?> FetchThumbnailAsync(string id) => Cloud.ThumbnailAsync(id);

    public async Task<byte[]?> FetchImageAsync(string id) => (await Cloud.ImageAsync(id).ConfigureAwait(false)).Value;

    public async Task<bool> DeleteScreenshotAsync(string id) => (await Cloud.DeleteAsync(id).ConfigureAwait(false)).Ok;

    /// <summary>A share link for the screenshot, lasting the default time; null when none could be made.</summary>
    public async Task<string?> CreateShareLinkAsync(string id) =>
        (await Cloud.CreateShareLinkAsync(id, ShareLinkPolicy.Default).ConfigureAwait(false)).Value?.Url;

    /// <summary>
    /// Adds a form part whose name (and file name) are quoted in the Content-Disposition, the
    /// shape the upload endpoints parse.
    /// </summary>
    public static void AddQuotedPart(MultipartFormDataContent content, string name, HttpContent part, string? fileName = null)
    {
        part.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data")
        {
            Name = $"\"{name}\"",
            FileName = fileName is null ? null : $"\"{fileName}\"",
        };
        content.Add(part);
    }

    private async Task<HttpResponseMessage> SendAuthorizedAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var token = await _account.GetSessionTokenAsync(ct).ConfigureAwait(false);
        if (!string.IsNullOrEmpty(token)) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return await Http.SendAsync(request, ct).ConfigureAwait(false);
    }

    private static StringContent JsonContentOf(object value) =>
        new(JsonSerializer.Serialize(value), System.Text.Encoding.UTF8, "application/json");

    private static string? ReadId(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("id", out var id)
                ? id.GetString() : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>Width and height from a PNG or JPEG header; zeros when neither.</summary>
    internal static (int Width, int Height) ImageSize(byte[] b)
    {
        if (b.Length > 24 && b[0] == 0x89 && b[1] == (byte)'P')
            return ((b[16] << 24) | (b[17] << 16) | (b[18] << 8) | b[19], (b[20] << 24) | (b[21] << 16) | (b[22] << 8) | b[23]);
        for (var i = 2; i + 9 < b.Length && b[0] == 0xFF && b[1] == 0xD8;)
        {
            if (b[i] != 0xFF) break;
            var marker = b[i + 1];
            var len = (b[i + 2] << 8) | b[i + 3];
            if (marker is >= 0xC0 and <= 0xC3) return ((b[i + 7] << 8) | b[i + 8], (b[i + 5] << 8) | b[i + 6]);
            i += 2 + len;
        }
        return (0, 0);
    }
}
