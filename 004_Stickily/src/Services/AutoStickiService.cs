/*
 * Syncs clipboard text between this device and a server-side history for Pro users, driven by
 * global hot keys, UI calls and a background poll. ApplyConfiguration registers the three hot keys
 * and starts a 60-second poll when the feature setting is on, or tears both down when it is off.
 * Copy paths read the GTK clipboard on the UI thread and POST the text; AltCopyAsync first
 * synthesizes a copy keystroke. Paste paths write an item back to the clipboard and synthesize a
 * paste. Each successful push, delete or clear is followed by RefreshHistoryAsync, which replaces
 * History and raises HistoryChanged on the UI thread, while clipboard, network and timeout
 * failures set LastError and log a sync diagnostic instead of throwing.
 */
using System.Text;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Text.Json;
using TalviDex;
using Gdk;
using Gtk;
using Stickily.Models;
using Stickily.Services.Api;
using Stickily.Utilities;

namespace Stickily.Services;

/// <summary>
/// Creates and disposes its own HttpClient and HotKeyManager, so it must be disposed; AppSettings,
/// DeviceService and LicenseService are shared with the caller.
/// </summary>
public sealed class AutoStickiService : IDisposable
{
    /// <summary>
    /// The wait comes before each fetch, so the first polled fetch happens a full minute after
    /// StartPolling.
    /// </summary>
    private const int HistoryPollIntervalMs = 60000;
    /// <summary>
    /// Sent as the limit query parameter on every history fetch.
    /// </summary>
    private const int HistoryLimit = 50;
    /// <summary>
    /// UTF-8 size above which PushTextAsync shortens text before upload.
    /// </summary>
    private const long MaxTextBytes = 100_000;
    private static readonly string ClipboardEndpoint = Stickily.Utilities.Constants.SyncServerUrl + "/api/stickily/clipboard";

    /// <summary>
    /// Lets response property names bind to the wire models regardless of case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly AppSettings _settings;
    private readonly DeviceService _deviceService;
    private readonly LicenseService _licenseService;
    private readonly HttpClient _httpClient;
    private readonly HotKeyManager _hotKeys;
    /// <summary>
    /// Token source of the current poll loop; null when not polling, replaced on each StartPolling.
    /// </summary>
    private CancellationTokenSource? _pollCts;
    /// <summary>
    /// Set once by Dispose; ApplyConfiguration, RefreshHistoryAsync and Eligible check it so no new
    /// work starts afterwards.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Replaced as a whole by each successful refresh, never mutated in place; index 0 is what
    /// AltPasteAsync pastes.
    /// </summary>
    public IReadOnlyList<ClipboardWireItem> History { get; private set; } = Array.Empty<ClipboardWireItem>();
    public string? LastError { get; private set; }

    public event Action? HistoryChanged;
    public event Action? OpenPanelRequested;
    public event Action<string>? PaywallRequested;
    /// <summary>
    /// Carries the actions RegisterAll could not bind; raised only from ApplyConfiguration.
    /// </summary>
    public event Action<IReadOnlyList<HotKeyManager.HotKeyAction>>? HotKeyRegistrationFailed;

    public AutoStickiService(AppSettings settings, DeviceService deviceService, LicenseService licenseService)
    {
        _settings = settings;
        _deviceService = deviceService;
        _licenseService = licenseService;
        // An expired 30-second timeout surfaces as TaskCanceledException, which the request
        // methods log under their timeout step.
        _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        _hotKeys = new HotKeyManager();
        // Unsubscribed in Dispose before the manager itself is disposed.
        _hotKeys.HotKeyPressed += OnHotKeyPressed;
    }

    public bool Enabled => _settings.AutoStickiEnabled;

    public string CopyHotKeyLabel => _settings.AutoStickiCopyHotKey.DisplayString();

    /// <summary>
    /// Can be called repeatedly after settings change: StartPolling cancels any earlier loop before
    /// starting a new one.
    /// </summary>
    public void ApplyConfiguration()
    {
        if (_disposed) return;

        if (!_settings.AutoStickiEnabled)
        {
            _hotKeys.UnregisterAll();
            StopPolling();
            return;
        }

        // RegisterAll returns the actions that could not be bound; polling still starts even when
        // some fail.
        var failed = _hotKeys.RegisterAll(
            _settings.AutoStickiCopyHotKey,
            _settings.AutoStickiPasteHotKey,
            _settings.AutoStickiOpenHotKey);

        if (failed.Count > 0)
            HotKeyRegistrationFailed?.Invoke(failed);

        StartPolling();
        // Not awaited, so the first history load runs in the background instead of waiting a full
        // poll interval.
        _ = RefreshHistoryAsync();
    }

    /// <summary>
    /// Persists the flag before applying it, so the setting is saved even if hot key registration
    /// partly fails.
    /// </summary>
    public void SetEnabled(bool enabled)
    {
        _settings.AutoStickiEnabled = enabled;
        _settings.Save();
        ApplyConfiguration();
        Analytics.Track(AnalyticsId(), "auto_sticki_enabled", new Dictionary<string, object?>
        {
            ["enabled"] = enabled,
        });
    }

    /// <summary>
    /// Unlike ApplyConfiguration, hands the failed actions back to the caller instead of raising
    /// HotKeyRegistrationFailed and leaves polling untouched; when disabled it registers nothing
    /// and returns an empty list.
    /// </summary>
    public IReadOnlyList<HotKeyManager.HotKeyAction> ReapplyHotKeys()
    {
        if (!_settings.AutoStickiEnabled) return Array.Empty<HotKeyManager.HotKeyAction>();
        return _hotKeys.RegisterAll(
            _settings.AutoStickiCopyHotKey,
            _settings.AutoStickiPasteHotKey,
            _settings.AutoStickiOpenHotKey);
    }

    /// <summary>
    /// Copy and paste work is started without awaiting; the open request is posted to the UI
    /// thread.
    /// </summary>
    private void OnHotKeyPressed(HotKeyManager.HotKeyAction action)
    {
        switch (action)
        {
            case HotKeyManager.HotKeyAction.AltCopy:
                _ = AltCopyAsync("hotkey");
                break;
            case HotKeyManager.HotKeyAction.AltPaste:
                _ = AltPasteAsync("hotkey");
                break;
            case HotKeyManager.HotKeyAction.OpenPanel:
                // Open panel is gated here because nothing else checks Pro for it; copy and paste
                // do their own check.
                if (!RequirePro("hotkey_open")) break;
                DispatchFireAndForget(() => OpenPanelRequested?.Invoke());
                break;
        }
    }

    /// <summary>
    /// When the license is not Pro, posts PaywallRequested with source to the UI thread and returns
    /// false.
    /// </summary>
    private bool RequirePro(string source)
    {
        if (!_licenseService.IsPro)
        {
            DispatchFireAndForget(() => PaywallRequested?.Invoke(source));
            return false;
        }
        return true;
    }

    /// <summary>
    /// The paywall source is the fixed "alt_copy"; the source argument only reaches analytics
    /// through PushTextAsync.
    /// </summary>
    public async Task AltCopyAsync(string source)
    {
        if (!RequirePro("alt_copy")) return;

        // Sends Ctrl+C to the focused window so its selection lands on the clipboard; where
        // xdotool fails nothing is sent and the existing clipboard contents are read.
        SynthesizeCopy();
        // Gives the focused app time to publish its selection; reading sooner could return the
        // previous clipboard contents.
        await Task.Delay(120).ConfigureAwait(false);

        string? text;
        try
        {
            text = await ReadClipboardTextAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            DiagnosticFailureLog.Sync("auto_sticki_clipboard_read", 1, endpointPath: "clipboard");
            return;
        }

        // A null result (no display) or an empty clipboard sends nothing.
        if (string.IsNullOrEmpty(text)) return;
        await PushTextAsync(text, source).ConfigureAwait(false);
    }

    /// <summary>
    /// Same as AltCopyAsync without synthesizing a copy: uploads whatever is already on the
    /// clipboard.
    /// </summary>
    public async Task PushCurrentClipboardAsync(string source)
    {
        if (!RequirePro("send_current")) return;

        string? text;
        try
        {
            text = await ReadClipboardTextAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            DiagnosticFailureLog.Sync("auto_sticki_clipboard_read", 1, endpointPath: "clipboard");
            return;
        }

        if (string.IsNullOrEmpty(text)) return;
        await PushTextAsync(text, source).ConfigureAwait(false);
    }

    public async Task AltPasteAsync(string source)
    {
        if (!RequirePro("alt_paste")) return;

        // Uses the cached list first; only an empty cache triggers one awaited refresh before
        // giving up.
        var top = History.Count > 0 ? History[0] : null;
        if (top == null)
        {
            await RefreshHistoryAsync().ConfigureAwait(false);
            top = History.Count > 0 ? History[0] : null;
        }
        if (top == null) return;
        await PasteItemAsync(top, source).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes the item to the local clipboard and, unless synthesizePaste is false, sends Ctrl+V to
    /// the focused window.
    /// </summary>
    public async Task PasteItemAsync(ClipboardWireItem item, string source, bool synthesizePaste = true)
    {
        if (!RequirePro("paste_item")) return;

        try
        {
            // Clamped at zero in case the local clock lags the server's.
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var ageMs = Math.Max(0, now - item.CreatedAt);

            // Text items paste their full text, falling back to the preview; other types paste
            // their preview or filename, never file bytes, and an empty string when all are null.
            var content = string.Equals(item.ContentType, "text", StringComparison.OrdinalIgnoreCase)
                ? (item.TextContent ?? item.Preview ?? "")
                : (item.Preview ?? item.Filename ?? "");
            await WriteClipboardTextAsync(content).ConfigureAwait(false);

            if (synthesizePaste)
            {
                // Short pause so the clipboard write is in place before the paste keystroke is
                // delivered.
                await Task.Delay(60).ConfigureAwait(false);
                SynthesizePaste();
            }
            Analytics.Track(AnalyticsId(), "auto_sticki_pasted", new Dictionary<string, object?>
            {
                ["content_type"] = item.ContentType,
                ["source"] = source,
                ["item_age_ms"] = ageMs,
            });
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            DiagnosticFailureLog.Sync("auto_sticki_clipboard_write", 1, endpointPath: "clipboard");
        }
    }

    /// <summary>
    /// Returns without setting LastError when Eligible fails, so an ineligible push is silent.
    /// </summary>
    private async Task PushTextAsync(string text, string source)
    {
        // Each UTF-16 char encodes to at most 3 UTF-8 bytes, so 25,000 chars stay under 75,000
        // bytes; e.g. 40,000 ASCII chars (40,000 bytes) pass unchanged, while 120,000 ASCII chars
        // are cut to 25,000.
        if (Encoding.UTF8.GetByteCount(text) > MaxTextBytes)
            text = text.Substring(0, Math.Min(text.Length, 25_000));

        var identity = _deviceService.CurrentDeviceId;
        if (!Eligible(identity)) return;

        // Preview is the first 280 chars of the possibly shortened text.
        var preview = text.Length > 280 ? text.Substring(0, 280) : text;
        var body = new ClipboardTextUpsertRequest
        {
            DeviceId = identity,
            DeviceLabel = _deviceService.CurrentDeviceName,
            ContentType = "text",
            TextContent = text,
            Preview = preview,
        };
        var json = JsonSerializer.Serialize(body);

        try
        {
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            using var request = CreateAuthedRequest(HttpMethod.Post, ClipboardEndpoint);
            request.Content = content;
            using var response = await _httpClient.SendAsync(request).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                var errText = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // Prefers the server's error string; otherwise e.g. "HTTP 413".
                LastError = ParseError(errText) ?? $"HTTP {(int)response.StatusCode}";
                DiagnosticFailureLog.Sync("auto_sticki_push", 1, (int)response.StatusCode, "/api/stickily/clipboard");
                return;
            }

            Analytics.Track(AnalyticsId(), "auto_sticki_copied", new Dictionary<string, object?>
            {
                ["content_type"] = "text",
                ["byte_size"] = Encoding.UTF8.GetByteCount(text),
                ["source"] = source,
            });
            // Refreshes so History includes the new item; a failed refresh sets LastError on its
            // own.
            await RefreshHistoryAsync().ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            LastError = ex.Message;
            DiagnosticFailureLog.Sync("auto_sticki_push_network", 1, endpointPath: "/api/stickily/clipboard");
        }
        catch (TaskCanceledException ex)
        {
            LastError = ex.Message;
            DiagnosticFailureLog.Sync("auto_sticki_push_timeout", 1, endpointPath: "/api/stickily/clipboard");
        }
    }

    /// <summary>
    /// Returns silently when disposed or ineligible; a non-success status keeps the previous
    /// History and only sets LastError.
    /// </summary>
    public async Task RefreshHistoryAsync(CancellationToken ct = default)
    {
        if (_disposed) return;
        var identity = _deviceService.CurrentDeviceId;
        if (!Eligible(identity)) return;

        try
        {
            var url = $"{ClipboardEndpoint}?deviceId={Uri.EscapeDataString(identity)}&limit={HistoryLimit}";
            using var request = CreateAuthedRequest(HttpMethod.Get, url);
            using var response = await _httpClient.SendAsync(request, ct).ConfigureAwait(false);
            // Read before the status check so error bodies can be passed to ParseError.
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                LastError = ParseError(body) ?? $"HTTP {(int)response.StatusCode}";
                DiagnosticFailureLog.Sync("auto_sticki_pull", 1, (int)response.StatusCode, "/api/stickily/clipboard");
                return;
            }

            var parsed = JsonSerializer.Deserialize<ClipboardListWireResponse>(body, JsonOptions);
            // A null or item-less response clears History to an empty list rather than keeping the
            // old items.
            History = parsed?.Items ?? new List<ClipboardWireItem>();
            // Posted to the UI thread so HistoryChanged handlers can update widgets.
            DispatchFireAndForget(() => HistoryChanged?.Invoke());
        }
        catch (HttpRequestException ex)
        {
            LastError = ex.Message;
            DiagnosticFailureLog.Sync("auto_sticki_pull_network", 1, endpointPath: "/api/stickily/clipboard");
        }
        catch (TaskCanceledException ex)
        {
            LastError = ex.Message;
            DiagnosticFailureLog.Sync("auto_sticki_pull_timeout", 1, endpointPath: "/api/stickily/clipboard");
        }
        catch (System.Text.Json.JsonException ex)
        {
            LastError = ex.Message;
            DiagnosticFailureLog.Sync("auto_sticki_pull_parse", 1, endpointPath: "/api/stickily/clipboard");
        }
    }

    /// <summary>
    /// An empty itemId is ignored; the id and device id are URL-escaped into the path and query.
    /// </summary>
    public async Task DeleteItemAsync(string itemId)
    {
        if (!RequirePro("delete_item")) return;

        var identity = _deviceService.CurrentDeviceId;
        if (!Eligible(identity)) return;
        if (string.IsNullOrEmpty(itemId)) return;

        try
        {
            var url = $"{ClipboardEndpoint}/{Uri.EscapeDataString(itemId)}?deviceId={Uri.EscapeDataString(identity)}";
            using var request = CreateAuthedRequest(HttpMethod.Delete, url);
            using var response = await _httpClient.SendAsync(request).ConfigureAwait(false);
            var status = (int)response.StatusCode;
            // 404 counts as success because the item is already gone, so History is just
            // refreshed.
            if (!response.IsSuccessStatusCode && status != 404)
            {
                var errText = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                LastError = ParseError(errText) ?? $"HTTP {status}";
                DiagnosticFailureLog.Sync("auto_sticki_delete", 1, status, "/api/stickily/clipboard/{id}");
                return;
            }
            await RefreshHistoryAsync().ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            LastError = ex.Message;
            DiagnosticFailureLog.Sync("auto_sticki_delete_network", 1, endpointPath: "/api/stickily/clipboard/{id}");
        }
        catch (TaskCanceledException ex)
        {
            LastError = ex.Message;
            DiagnosticFailureLog.Sync("auto_sticki_delete_timeout", 1, endpointPath: "/api/stickily/clipboard/{id}");
        }
    }

    /// <summary>
    /// Deletes every item for this device with one DELETE on the collection URL; 404 is treated as
    /// nothing to clear.
    /// </summary>
    public async Task ClearAllAsync(string source)
    {
        if (!RequirePro("clear_all")) return;

        var identity = _deviceService.CurrentDeviceId;
        if (!Eligible(identity)) return;

        try
        {
            var url = $"{ClipboardEndpoint}?deviceId={Uri.EscapeDataString(identity)}";
            using var request = CreateAuthedRequest(HttpMethod.Delete, url);
            using var response = await _httpClient.SendAsync(request).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode && response.StatusCode != System.Net.HttpStatusCode.NotFound)
            {
                var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                LastError = ParseError(body) ?? $"HTTP {(int)response.StatusCode}";
                DiagnosticFailureLog.Sync("auto_sticki_clear", 1, (int)response.StatusCode, "/api/stickily/clipboard");
                return;
            }
            Analytics.Track(AnalyticsId(), "auto_sticki_cleared", new Dictionary<string, object?>
            {
                ["source"] = source,
            });
            await RefreshHistoryAsync().ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            LastError = ex.Message;
            DiagnosticFailureLog.Sync("auto_sticki_clear_network", 1, endpointPath: "/api/stickily/clipboard");
        }
        catch (TaskCanceledException ex)
        {
            LastError = ex.Message;
            DiagnosticFailureLog.Sync("auto_sticki_clear_timeout", 1, endpointPath: "/api/stickily/clipboard");
        }
    }

    /// <summary>
    /// Cancels any running loop first, so only the newest loop keeps fetching.
    /// </summary>
    private void StartPolling()
    {
        StopPolling();
        // The loop captures this local source rather than _pollCts, so it keeps watching its own
        // token after StopPolling nulls the field or a new loop replaces it.
        var cts = new CancellationTokenSource();
        _pollCts = cts;
        _ = Task.Run(async () =>
        {
            while (!cts.Token.IsCancellationRequested)
            {
                // Cancellation during the wait ends the loop.
                try { await Task.Delay(HistoryPollIntervalMs, cts.Token).ConfigureAwait(false); }
                catch (TaskCanceledException) { return; }
                // Rechecks in case cancellation arrived just as the delay completed.
                if (cts.Token.IsCancellationRequested) return;
                await RefreshHistoryAsync(cts.Token).ConfigureAwait(false);
            }
        });
    }

    /// <summary>
    /// Cancels without waiting for the loop; an in-flight refresh sees the cancelled token.
    /// </summary>
    private void StopPolling()
    {
        _pollCts?.Cancel();
        _pollCts = null;
    }

    /// <summary>
    /// GTK clipboard calls run on the UI thread; InvokeAsync yields a task wrapping the read task,
    /// and Unwrap flattens it so callers await the text itself. Null when there is no default
    /// display.
    /// </summary>
    private static Task<string?> ReadClipboardTextAsync()
    {
        return UiDispatcher.InvokeAsync(() =>
        {
            var clipboard = Display.GetDefault()?.GetClipboard();
            if (clipboard == null) return Task.FromResult<string?>(null);
            return clipboard.ReadTextAsync();
        }).Unwrap();
    }

    /// <summary>
    /// Also marshaled to the UI thread; with no display the write is skipped without error, and
    /// null text becomes an empty string.
    /// </summary>
    private static Task WriteClipboardTextAsync(string text)
    {
        return UiDispatcher.InvokeAsync(() =>
        {
            var clipboard = Display.GetDefault()?.GetClipboard();
            clipboard?.SetText(text ?? string.Empty);
        });
    }

    private static void SynthesizeCopy()
    {
        // Wayland can't intercept the focused-app shortcut. xdotool only works on
        // X11 and exits with non-zero on Wayland - we swallow the failure.
        TryXdotool("ctrl+c");
    }

    private static void SynthesizePaste()
    {
        TryXdotool("ctrl+v");
    }

    /// <summary>
    /// Runs "xdotool key --clearmodifiers &lt;keys&gt;"; --clearmodifiers releases modifiers still
    /// held from the triggering hot key so they do not combine with the sent keys. The process is
    /// not awaited, and its output is redirected away from the app's console.
    /// </summary>
    private static void TryXdotool(string keys)
    {
        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = "xdotool",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            startInfo.ArgumentList.Add("key");
            startInfo.ArgumentList.Add("--clearmodifiers");
            startInfo.ArgumentList.Add(keys);
            using var proc = Process.Start(startInfo);
        }
        catch
        {
            // ignore - xdotool unavailable or running under Wayland
        }
    }

    /// <summary>
    /// Every server call requires all of: not disposed, signed in, Pro, a non-empty device id and a
    /// non-blank bearer token.
    /// </summary>
    private bool Eligible(string? deviceId) =>
        !_disposed && _licenseService.IsAuthenticated && _licenseService.IsPro
        && !string.IsNullOrEmpty(deviceId)
        && !string.IsNullOrWhiteSpace(_licenseService.BearerToken);

    /// <summary>
    /// The caller disposes the message; the Authorization header is added only for a non-blank
    /// token.
    /// </summary>
    private HttpRequestMessage CreateAuthedRequest(HttpMethod method, string url)
    {
        var request = new HttpRequestMessage(method, url);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        var token = _licenseService.BearerToken;
        if (!string.IsNullOrWhiteSpace(token))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return request;
    }

    /// <summary>
    /// Extracts a string "error" property, e.g. {"error":"x"} gives x; returns null for a blank or
    /// non-JSON body or a missing or non-string field, letting callers fall back to the status
    /// code.
    /// </summary>
    private static string? ParseError(string? body)
    {
        if (string.IsNullOrWhiteSpace(body)) return null;
        try
        {
            var root = JsonSerializer.Deserialize<JsonElement>(body, JsonOptions);
            if (root.TryGetProperty("error", out var err) && err.ValueKind == JsonValueKind.String)
                return err.GetString();
        }
        catch (JsonException) { }
        catch (NotSupportedException) { }
        return null;
    }

    private string AnalyticsId() => _licenseService.AnalyticsId();

    /// <summary>
    /// Posts rather than runs inline, so events reach handlers on the UI thread without blocking
    /// the caller.
    /// </summary>
    private static void DispatchFireAndForget(Action action) => UiDispatcher.Post(action);

    /// <summary>
    /// Idempotent; polling is cancelled before the HttpClient is disposed.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        StopPolling();
        _hotKeys.HotKeyPressed -= OnHotKeyPressed;
        _hotKeys.Dispose();
        _httpClient.Dispose();
    }
}
