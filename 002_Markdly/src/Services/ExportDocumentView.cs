using Gtk;
using Markdly.Models;
using Markdly.ViewModels;
using WebKit;

namespace Markdly.Services;

/// <summary>Loads the document exactly as it prints, on its own, never-shown web view. A clone
/// of the editing view would carry its state — a selection, the editor&#39;s CSS variables,
/// a zoomed scale, scroll — straight onto the export.</summary>
public static class ExportDocumentView
{
    internal const string SplitScript = """
        (function () {
            var max = __MAX__, width = __WIDTH__;
            var shapes = 'rect, circle, ellipse, polygon, text, foreignObject, image';
            // The drawing's own units, not the screen's: this page is never on screen,
            // so where things sit is read from the drawing and its transforms.
            function toRoot(el, svg) {
                var m = svg.createSVGMatrix();
                var chain = [];
                for (var n = el; n && n !== svg; n = n.parentNode) { chain.push(n); }
                for (var c = chain.length - 1; c >= 0; c--) {
                    var t = chain[c].transform && chain[c].transform.baseVal && chain[c].transform.baseVal.consolidate();
                    if (t) { m = m.multiply(t.matrix); }
                }
                return m;
            }
            function span(el, svg) {
                var b;
                try { b = el.getBBox(); } catch (e) { return null; }
                if (!b || !(b.width > 0) || !(b.height > 0)) { return null; }
                var m = toRoot(el, svg), ys = [];
                [[b.x, b.y], [b.x + b.width, b.y], [b.x, b.y + b.height], [b.x + b.width, b.y + b.height]].forEach(function (p) {
                    ys.push(m.b * p[0] + m.d * p[1] + m.f);
                });
                return [Math.min.apply(null, ys), Math.max.apply(null, ys)];
            }
            var svgs = document.querySelectorAll('.mermaid svg');
            var split = 0;
            for (var s = 0; s < svgs.length; s++) {
                var svg = svgs[s];
                var vb = svg.viewBox && svg.viewBox.baseVal;
                if (!vb || !(vb.height > 0) || !(vb.width > 0)) { continue; }
                // Drawn as wide as it asks (its max-width), never wider than the page.
                var attr = svg.getAttribute('width') || '';
                var wants = parseFloat(svg.style.maxWidth) || (/%$/.test(attr) ? 0 : parseFloat(attr)) || vb.width;
                var drawn = Math.min(wants, width);
                var scale = drawn / vb.width;
                var limit = max / scale;
                if (!(vb.height > limit)) { continue; }
                var spans = [];
                var parts = svg.querySelectorAll(shapes);
                for (var i = 0; i < parts.length; i++) {
                    if (parts[i].closest('defs, marker')) { continue; }
                    var r = span(parts[i], svg);
                    if (!r) { continue; }
                    var top = r[0] - vb.y, bottom = r[1] - vb.y;
                    if (bottom - top > limit * 0.9 || bottom - top >= vb.height * 0.98) { continue; }
                    spans.push([top, bottom]);
                }
                spans.sort(function (a, b) { return a[0] - b[0]; });
                var merged = [];
                for (var k = 0; k < spans.length; k++) {
                    var last = merged[merged.length - 1];
                    if (last && spans[k][0] <= last[1]) { last[1] = Math.max(last[1], spans[k][1]); }
                    else { merged.push([spans[k][0], spans[k][1]]); }
                }
                var cuts = [], from = 0;
                while (vb.height - from > limit / 4) {
                    // About a quarter of a page each, so a page ends close to its foot
                    // rather than a whole page's piece leaving a gap: the first gap past a
                    // quarter, or the lowest gap that still fits.
                    var cut = -1;
                    for (var g = 0; g + 1 < merged.length; g++) {
                        var mid = (merged[g][1] + merged[g + 1][0]) / 2;
                        if (mid <= from + 1 || mid - from > limit) { continue; }
                        cut = mid;
                        if (mid - from >= limit / 4) { break; }
                    }
                    if (cut < 0) {
                        if (vb.height - from <= limit) { break; }
                        cut = from + limit;
                    }
                    cuts.push(cut);
                    from = cut;
                }
                if (cuts.length === 0) { continue; }
                var edges = [0].concat(cuts, [vb.height]);
                var holder = document.createElement('div');
                holder.className = 'markdly-diagram-pieces';
                for (var p = 0; p + 1 < edges.length; p++) {
                    var piece = svg.cloneNode(true);
                    var h = edges[p + 1] - edges[p];
                    piece.setAttribute('viewBox', vb.x + ' ' + (vb.y + edges[p]) + ' ' + vb.width + ' ' + h);
                    piece.setAttribute('width', String(drawn));
                    piece.setAttribute('height', String(h * scale));
                    piece.setAttribute('preserveAspectRatio', 'xMidYMin meet');
                    piece.style.cssText = 'display:block;margin:0 auto;max-width:none;width:' + drawn + 'px;height:' + (h * scale) + 'px;';
                    holder.appendChild(piece);
                }
                svg.parentNode.replaceChild(holder, svg);
                split++;
            }
            return split;
        })()
        """;

    private static readonly TimeSpan LoadTimeout = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan SettleTimeout = TimeSpan.FromSeconds(8);
    private static readonly TimeSpan SettlePollInterval = TimeSpan.FromMilliseconds(50);

    public static async Task<WebView?> LoadAsync(
        string markdown, string? documentFolder, string? extraCss = null, string? title = null)
    {
        string html = MarkdownRenderer.RenderExportDocument(markdown, extraCss, documentFolder, title);
        WebView view;
        try
        {
            view = WebView.New();
        }
        catch (Exception)
        {
            return null;
        }

        var loaded = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnLoadChanged(WebView sender, WebView.LoadChangedSignalArgs args)
        {
            if (args.LoadEvent == LoadEvent.Finished)
            {
                loaded.TrySetResult(true);
            }
        }
        bool OnLoadFailed(WebView sender, WebView.LoadFailedSignalArgs args)
        {
            loaded.TrySetResult(false);
            return false;
        }
        view.OnLoadChanged += OnLoadChanged;
        view.OnLoadFailed += OnLoadFailed;

        bool completed;
        try
        {
            view.LoadHtml(html, null);
            completed = await loaded.Task.WaitAsync(LoadTimeout);
        }
        catch (TimeoutException)
        {
            completed = false;
        }
        catch (Exception)
        {
            completed = false;
        }
        finally
        {
            view.OnLoadChanged -= OnLoadChanged;
            view.OnLoadFailed -= OnLoadFailed;
        }
        if (!completed)
        {
            Release(view);
            return null;
        }

        await WaitForDiagramsAsync(view);
        await SplitTallDiagramsAsync(view);
        return view;
    }

    /// <summary>A diagram taller than a page out of the settings cannot print to
    /// the foot of one: Cairo clips what falls off the surface. It is set into
    /// page-sized pieces instead — cut at a gap between two parts of the drawing
    /// where there is one (so a flow chart is not cut through a box), and at an
    /// exact height only where the drawing is one unbroken shape.</summary>
    private static async Task SplitTallDiagramsAsync(WebView view)
    {
        double pageHeight, pageWidth;
        try
        {
            using var setup = PrintPaper.Create();
            pageHeight = setup.GetPageHeight(Unit.Points) * 1.25;
            pageWidth = setup.GetPageWidth(Unit.Points) * 1.25;
        }
        catch
        {
            return;
        }
        if (!(pageHeight > 100) || !(pageWidth > 100))
        {
            return;
        }
        var culture = System.Globalization.CultureInfo.InvariantCulture;
        string script = SplitScript
            .Replace("__MAX__", (pageHeight * 0.94).ToString("0.##", culture))
            .Replace("__WIDTH__", pageWidth.ToString("0.##", culture));
        try
        {
            await view.EvaluateJavascriptAsync(script);
        }
        catch (Exception)
        {
            // A page that will not evaluate keeps its diagrams whole.
        }
    }

    // Polls until every mermaid block has rendered (`data-processed` set) and the
    // document's fonts have loaded, or the deadline passes; pages without diagrams
    // settle at once. A script error counts as settled.
    private static async Task WaitForDiagramsAsync(WebView view)
    {
        DateTime deadline = DateTime.UtcNow + SettleTimeout;
        const string Script =
            "(function(){try{if(document.querySelectorAll('.mermaid:not([data-processed=\"true\"])').length>0)return false;"
            + "if(document.fonts&&document.fonts.status!=='loaded')return false;return true;}catch(e){return true;}})()";
        while (DateTime.UtcNow < deadline)
        {
            try
            {
                JavaScriptCore.Value? result = await view.EvaluateJavascriptAsync(Script);
                if (result is not null && result.ToBoolean())
                {
                    break;
                }
            }
            catch (Exception)
            {
                break;
            }
            await Task.Delay(SettlePollInterval);
        }
    }

    /// <summary>Stops the page loading and takes the web view out of any widget
    /// hierarchy. Failures while doing so are ignored.</summary>
    public static void Release(WebView? view)
    {
        if (view is null)
        {
            return;
        }
        try
        {
            view.StopLoading();
            view.Unparent();
        }
        catch (Exception)
        {
        }
    }
}
