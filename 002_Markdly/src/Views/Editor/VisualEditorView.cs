using System.Collections.Concurrent;
using System.Reflection;
using Gio;
using Gtk;
using GLib;
using JavaScriptCore;
using GObject;
using Markdly.Gtk;
using Markdly.Services;
using Markdly.Services.Editor;
using WebKit;
using WebSettings = WebKit.Settings;
using VisualEditorBridge = Markdly.Services.Editor.VisualEditorBridge;
using VisualEditorMessage = Markdly.Services.Editor.VisualEditorMessage;
using VisualEditorConfig = Markdly.Services.Editor.VisualEditorConfig;
using File = System.IO.File;
using Action = System.Action;
using Task = System.Threading.Tasks.Task;

namespace Markdly.Views.Editor;

/// The editor's single webview. Built ready to attach; the document is loaded with
/// <see cref="Start"/>.
///
/// The page is served from embedded resources and a note's own images only; every
/// other navigation is refused.
internal sealed class VisualEditorView
{
    /// <summary>
    /// Registration runs once per process on the default WebContext; the scheme handler is static
    /// and shared by every view.
    /// </summary>
    private static bool s_schemesRegistered;

    /// <summary>Every live view (WeakReference, owned here); the scheme handler
    /// resolves the view a request belongs to.</summary>
    private static readonly List<WeakReference<VisualEditorView>> s_views = new();

    // App assets are immutable for the process's life; each is read once.
    private static readonly ConcurrentDictionary<string, byte[]> s_resources =
        new(StringComparer.Ordinal);

    private readonly WebView _web;
    private readonly VisualEditorSync _sync = new();
    private readonly List<string> _whenReady = new();

    private VisualEditorConfig _config;
    private string _initText = string.Empty;

    /// Logs through the app. The first argument is the level ("info", "warn", "error").
    public static Action<string, string>? Log { get; set; }

    public WebView Widget => _web;

    /// Whether the page has reported ready for the current session. Until then,
    /// calls to the page are queued.
    public bool IsReady => _sync.IsReady;

    /// The folder a note's relative image addresses resolve against.
    public string? DocumentFolder { get; set; }

    /// The markdown, once a change has been received.
    public event Action<string>? TextChanged;

    public event Action<bool>? FocusChanged;

    public event Action<string, string>? LinkActivated;

    public event Action? UndoStateChanged;

    public event Action? Ready;

    public event Action<int, double>? TopLineChanged;

    public bool HasEditorFocus { get; private set; }

    public bool CanUndo { get; private set; }

    public bool CanRedo { get; private set; }

    /// The host's view of the document. It can lag an edit behind until a change
    /// has come back; call <see cref="FlushAsync"/> first where that matters.
    public string Text => _sync.HostText;

    public (int From, int To) Selection { get; private set; }

    public VisualEditorView(object theme, double? fontSize = null)
    {
        _config = new VisualEditorConfig(string.Empty, theme, fontSize, false);
        EnsureSchemes();

        _web = WebView.New();
        _web.Hexpand = true;
        _web.Vexpand = true;
        _web.Focusable = true;
        AccessibleName.Set(_web, "Visual");

        WebSettings settings = _web.GetSettings();
        // Inspector and console output are on only when the variable is exactly "1".
        bool inspect = Environment.GetEnvironmentVariable("MARKDLY_EDITOR_INSPECT") == "1";
        settings.SetEnableDeveloperExtras(inspect);
        settings.SetEnableWriteConsoleMessagesToStdout(
            Environment.GetEnvironmentVariable("MARKDLY_EDITOR_CONSOLE") == "1");

        UserContentManager manager = _web.GetUserContentManager();
        manager.RegisterScriptMessageHandler("markdly", null);
        manager.OnScriptMessageReceived += (_, args) =>
        {
            string? json = null;
            try
            {
                JavaScriptCore.Value value = args.Value;
                // A non-string value leaves json null, and Parse then decides what to make of it.
                if (value.IsString()) json = value.ToString();
            }
            catch (Exception e)
            {
                Log?.Invoke("warn", "editor message unreadable: " + e.GetType().Name);
            }
            Receive(json);
        };

        _web.OnLoadChanged += (_, args) =>
        {
            if (args.LoadEvent != LoadEvent.Finished) return;
            _pageLoaded = true;
            RunInit();
        };
        _web.OnDecidePolicy += OnDecidePolicy;
        _web.OnWebProcessTerminated += (_, _) =>
        {
            // The host holds the text it has received, so a fresh page and a
            // restart is all that is needed.
            Log?.Invoke("error", "editor web process ended; reloading");
            // Cleared so Start waits for the new load instead of initialising a page that is gone.
            _pageLoaded = false;
            // Restarting on the host's text makes the fresh page start from the last text
            // received.
            _sync.Restart(_sync.HostText);
            _web.LoadUri("markdly-app://editor/index.html");
        };

        ApplyPageBackground(theme);
        lock (s_views) s_views.Add(new WeakReference<VisualEditorView>(this));

        _web.LoadUri("markdly-app://editor/index.html");
    }

    /// Starts the session on <paramref name="text"/>. Safe to call more than once;
    /// each call replaces the document.
    public void Start(string text)
    {
        _config = _config with { Text = text ?? string.Empty };
        _sync.Restart(_config.Text);
        // Calls queued for the previous document are dropped so they cannot apply to the new one.
        _whenReady.Clear();
        CanUndo = CanRedo = false;
        UndoStateChanged?.Invoke();
        // Before the page has loaded, the load-finished handler runs init with this text instead.
        if (_pageLoaded) RunInit();
    }

    /// Replaces the document from the host.
    public void SetText(string text)
    {
        // False means no set-text is needed; the queued call then uses the sync object's text, not
        // the argument.
        if (!_sync.BeginSetText(text ?? string.Empty)) return;
        _ = SetTextAsync(_sync.HostText);
    }

    private async Task SetTextAsync(string text)
    {
        long? revision = null;
        try
        {
            JavaScriptCore.Value value =
                await _web.EvaluateJavascriptAsync(VisualEditorBridge.SetTextScript(text));
            if (value.IsNumber()) revision = (long)value.ToDouble();
        }
        catch (Exception e)
        {
            Log?.Invoke("warn", "editor setText failed: " + e.GetType().Name);
        }
        finally
        {
            // Always ends the set-text, even on failure; a null revision tells the sync object the
            // page gave no number.
            _sync.EndSetText(revision);
        }
    }

    public void SetTheme(object theme)
    {
        _config = _config with { Theme = theme };
        ApplyPageBackground(theme);
        Call(VisualEditorBridge.SetThemeScript(theme));
    }

    public void SetFontSize(double px)
    {
        // Equal values send nothing, so repeated settings make no page calls.
        if (_config.FontSize == px) return;
        _config = _config with { FontSize = px };
        Call(VisualEditorBridge.SetFontSizeScript(px));
    }

    public void SetReadOnly(bool readOnly)
    {
        if (_config.ReadOnly == readOnly) return;
        _config = _config with { ReadOnly = readOnly };
        Call(VisualEditorBridge.SetReadOnlyScript(readOnly));
    }

    public void Format(MarkdownFormatAction action)
    {
        Call(VisualEditorBridge.FormatScript(VisualEditorBridge.FormatActionName(action)));
    }

    public void Undo() => Call("window.markdly.undo()");

    public void Redo() => Call("window.markdly.redo()");

    public void Find(string? query) => Call(VisualEditorBridge.FindScript(query));

    public void SelectRange(int from, int to) => Call(VisualEditorBridge.SelectRangeScript(from, to));

    /// Scrolls the page so <paramref name="line"/> is at the top. Ignored until
    /// the page is ready.
    public void ScrollToTopLine(int line, double fraction)
    {
        // Not queued like Call: an old scroll position is not worth replaying once the page is
        // ready.
        if (!IsReady) return;
        _ = EvaluateAsync(VisualEditorBridge.ScrollToTopLineScript(line, fraction));
    }

    public void Focus()
    {
        _web.GrabFocus();
        Call("window.markdly.focus()");
    }

    /// Asks the page to deliver any pending change. Does nothing before the page
    /// is ready.
    public async Task FlushAsync()
    {
        // Before ready there is no page bridge to ask; the host text is all there is.
        if (!_sync.IsReady) return;
        try
        {
            await _web.EvaluateJavascriptAsync("window.markdly.flush()");
        }
        catch (Exception e)
        {
            Log?.Invoke("warn", "editor flush failed: " + e.GetType().Name);
        }
    }

    /// Runs <paramref name="script"/> on the page; null when it fails.
    public async Task<JavaScriptCore.Value?> EvaluateAsync(string script)
    {
        try
        {
            return await _web.EvaluateJavascriptAsync(script);
        }
        catch (Exception e)
        {
            Log?.Invoke("warn", "editor call failed: " + e.GetType().Name);
            return null;
        }
    }

    private void Call(string script)
    {
        if (!_sync.IsReady)
        {
            _whenReady.Add(script);
            return;
        }
        _ = EvaluateAsync(script);
    }

    /// Set by `load-changed Finished`, not by the bridge's `ready` message.
    private bool _pageLoaded;

    /// Bumped by every init; a stale one's failure is noise ("another navigation
    /// was started" when a document switch restarted the editor).
    private int _initGeneration;

    private void RunInit()
    {
        _initText = _sync.HostText;
        string script = VisualEditorBridge.InitScript(_config with { Text = _initText });
        int generation = ++_initGeneration;

        _ = InitAsync(script, generation);
    }

    private async Task InitAsync(string script, int generation)
    {
        try
        {
            await _web.EvaluateJavascriptAsync(script);
        }
        catch (Exception e)
        {
            // Only the latest init's failure is logged; an older one was cut short by a newer load
            // or Start.
            if (generation != _initGeneration) return;
            Log?.Invoke("error", "editor init failed: " + e.GetType().Name);
        }
    }

    internal void Receive(string? json)
    {
        VisualEditorMessage? message = VisualEditorBridge.Parse(json);
        if (message is null) return;

        switch (message.Type)
        {
            case "ready":
                _sync.MarkReady();
                // The host's text may have changed since init was sent; bring the
                // page up to date.
                if (!string.Equals(_initText, _sync.HostText, StringComparison.Ordinal))
                {
                    // Swap order matters: restart on the text the page was given, mark ready, then
                    // SetText the host's newer text so it goes through the normal set-text path
                    // with a revision.
                    string host = _sync.HostText;
                    _sync.Restart(_initText);
                    _sync.MarkReady();
                    SetText(host);
                }
                // Queued calls, in order.
                string[] waiting = _whenReady.ToArray();
                _whenReady.Clear();
                foreach (string script in waiting) _ = EvaluateAsync(script);
                Ready?.Invoke();

                break;
            case "change":
                // The sync object drops a change it judges stale by revision, such as one sent
                // before a host SetText landed; such a change raises no event.
                if (!_sync.AcceptChange(message.Text, message.Revision))
                {
                    break;
                }
                TextChanged?.Invoke(message.Text);

                break;
            case "selection":
                if (message.From is not { } from || message.To is not { } to) break;
                Selection = (from, to);

                break;
            case "focus":
                HasEditorFocus = message.Focused ?? false;
                FocusChanged?.Invoke(HasEditorFocus);

                break;
            case "openLink":
                if (string.IsNullOrEmpty(message.Href)) break;
                // No modifier from the page is treated as ctrl.
                LinkActivated?.Invoke(message.Href!, message.Modifier ?? "ctrl");

                break;
            case "topLineChanged":
                if (message.Line is not { } line) break;
                TopLineChanged?.Invoke(line, message.Fraction ?? 0);

                break;
            case "undoState":
                CanUndo = message.CanUndo ?? false;
                CanRedo = message.CanRedo ?? false;
                UndoStateChanged?.Invoke();

                break;
            case "error":
            case "log":
                // An error message always logs at "error"; a log message uses its own level, or
                // info.
                Log?.Invoke(message.Type == "error" ? "error" : message.Level ?? "info",
                    "editor: " + message.Message);

                break;
        }
    }

    /// Refuses every navigation that is not the bundled page. A link the user
    /// clicks comes back through the `openLink` message and is followed by
    /// something that knows about app links and relative paths; the web view
    /// itself never leaves the app's assets.
    private bool OnDecidePolicy(WebView sender, WebView.DecidePolicySignalArgs args)
    {
        // Only navigation and new-window decisions are judged; returning false leaves the rest,
        // such as responses, to WebKit's default.
        if (args.DecisionType is not (PolicyDecisionType.NavigationAction
            or PolicyDecisionType.NewWindowAction)) return false;
        if (args.Decision is not NavigationPolicyDecision decision) return false;

        string uri = decision.GetNavigationAction().GetRequest().GetUri() ?? string.Empty;
        // Own scheme only: the bundled page and note images. Returning false lets WebKit proceed.
        if (uri.StartsWith("markdly-app:", StringComparison.Ordinal)) return false;

        // Ignored, not opened: a click reaches the host as an openLink message instead.
        decision.Ignore();
        return true;
    }

    /// The app's colours, so the page does not flash its default before the theme
    /// arrives. WebKit paints it under the content.
    private void ApplyPageBackground(object theme)
    {
        try
        {
            // Only a dictionary theme with a string background is used; anything else leaves
            // WebKit's colour.
            if (theme is IDictionary<string, object?> t
                && t.TryGetValue("background", out object? bg)
                && bg is string css)
            {
                // GirCore's new Gdk.RGBA() is g_malloc'd yet freed with gdk_rgba_free (GSlice before
                // GLib 2.76), so the colour is parsed here and GDK's own copy is handed on.
                var block = System.Runtime.InteropServices.Marshal.AllocHGlobal(16);
                try
                {
                    if (gdk_rgba_parse(block, css))
                        _web.SetBackgroundColor(new Gdk.RGBA(Gdk.Internal.RGBAOwnedHandle.FromUnowned(block)));
                }
                finally { System.Runtime.InteropServices.Marshal.FreeHGlobal(block); }
            }
        }
        catch (Exception e)
        {
            Log?.Invoke("warn", "editor background: " + e.GetType().Name);
        }
    }

    [System.Runtime.InteropServices.DllImport("libgtk-4.so.1")]
    private static extern bool gdk_rgba_parse(IntPtr rgba,
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPUTF8Str)] string spec);

    private static void EnsureSchemes()
    {
        if (s_schemesRegistered) return;
        s_schemesRegistered = true;
        WebContext context = WebContext.GetDefault();
        context.RegisterUriScheme("markdly-app", ServeApp);
        // Marking the scheme secure lets the page run as a secure context.
        context.GetSecurityManager().RegisterUriSchemeAsSecure("markdly-app");
        try
        {
            // Off by default in WebKit; underlines unknown words in the text entry.
            context.SetSpellCheckingEnabled(true);
            // Spell-check setup failing only logs; the editor still works without it.
            context.SetSpellCheckingLanguages(new[] { SpellLanguage() });
        }
        catch (Exception e)
        {
            Log?.Invoke("warn", "spellcheck unavailable: " + e.GetType().Name);
        }
    }

    /// The dictionary to use, taken from the environment's locale. An unset, C or
    /// POSIX locale falls back to en_US; encoding and modifier are cut off.
    private static string SpellLanguage()
    {
        string? raw = Environment.GetEnvironmentVariable("LC_ALL");
        if (string.IsNullOrEmpty(raw)) raw = Environment.GetEnvironmentVariable("LANG");
        // "C.UTF-8" counts as C too, giving en_US.
        if (string.IsNullOrEmpty(raw) || raw == "C" || raw == "POSIX"
            || raw.StartsWith("C.", StringComparison.Ordinal))
        {
            return "en_US";
        }
        // "en_US.UTF-8" or "fr_FR@euro": the dictionary name is what precedes it.
        int cut = raw.IndexOfAny(new[] { '.', '@' });
        // A cut at index 0, as in ".x", keeps the raw value rather than an empty name.
        return cut > 0 ? raw.Substring(0, cut) : raw;
    }

    private static void ServeApp(URISchemeRequest request)
    {
        if (VisualEditorBridge.IsAssetRequest(request.GetUri()))
        {
            ServeAsset(request);
            return;
        }

        var resource = VisualEditorBridge.AppResource(request.GetPath());
        // An unknown path and a missing resource both end as "not found".
        byte[]? bytes = resource is { } r ? Resource(r.Resource) : null;
        if (resource is null || bytes is null)
        {
            Fail(request, "not found");
            return;
        }
        Finish(request, bytes, resource.Value.MimeType);
    }

    /// A note's own image, by the folder the note is in. The 50 MB cap keeps a
    /// mistake from filling the heap.
    private static void ServeAsset(URISchemeRequest request)
    {
        string? folder = null;
        WebView owner = request.GetWebView();
        lock (s_views)
        {
            foreach (WeakReference<VisualEditorView> weak in s_views)
            {
                // A dead reference or another view's webview is skipped; the first live match
                // supplies the folder. With no match the folder stays null and AssetFile decides
                // what that means.
                if (!weak.TryGetTarget(out VisualEditorView? view) || !SameObject(view._web, owner))
                {
                    continue;
                }
                folder = view.DocumentFolder;
                break;
            }
        }

        if (VisualEditorBridge.AssetFile(request.GetUri(), folder) is not { } asset)
        {
            Fail(request, "not an image");
            return;
        }
        try
        {
            var info = new System.IO.FileInfo(asset.FilePath);
            // 50L keeps the product in long; a missing file and an oversized one both get "not
            // found".
            if (!info.Exists || info.Length > 50L * 1024 * 1024)
            {
                Fail(request, "not found");
                return;
            }
            Finish(request, File.ReadAllBytes(asset.FilePath), asset.MimeType);
        }
        catch (Exception)
        {
            Fail(request, "unreadable");
        }
    }

    /// GObject wrapper instances are generated per handle, so reference equality
    /// fails; two wrappers are the same object when their native handle is.
    private static bool SameObject(GObject.Object a, GObject.Object b)
    {
        // Compares native pointers, so two separate wrappers of one WebView still match the
        // request's owner.
        return a.Handle.DangerousGetHandle() == b.Handle.DangerousGetHandle();
    }

    private static void Finish(URISchemeRequest request, byte[] bytes, string contentType)
    {
        GLib.Bytes gbytes = GLib.Bytes.New(bytes);
        MemoryInputStream stream = MemoryInputStream.NewFromBytes(gbytes);
        request.Finish(stream, (long)bytes.Length, contentType);
    }

    private static void Fail(URISchemeRequest request, string why)
    {
        // Every failure uses code 404 in the app's own error domain; only the message differs.
        request.FinishError(GLib.Error.NewLiteral(
            GLib.Functions.QuarkFromString("markdly-editor"), 404, why));
    }

    internal static byte[]? Resource(string suffix)
    {
        // The same bytes every open; read once.
        return s_resources.GetOrAdd(suffix, static name =>
        {
            Assembly assembly = typeof(VisualEditorView).Assembly;
            // An exact name is preferred; otherwise the first name ending with the suffix is
            // taken, so two resources sharing a suffix depend on listing order.
            string? resource = assembly.GetManifestResourceNames()
                .FirstOrDefault(n => string.Equals(n, name, StringComparison.Ordinal))
                ?? assembly.GetManifestResourceNames()
                    .FirstOrDefault(n => n.EndsWith(name, StringComparison.Ordinal));
            if (resource is null) return null;
            using Stream? stream = assembly.GetManifestResourceStream(resource);
            if (stream is null) return null;
            using var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            return buffer.ToArray();
        });
    }
}
