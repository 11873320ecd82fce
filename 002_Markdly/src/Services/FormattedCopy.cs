using Markdly.Models;
using WebKit;

namespace Markdly.Services;

/// <summary>Builds the Copy (formatted) clipboard payload: markdown rendered to HTML and
/// inlined with the active theme&#39;s computed style. The inlining runs in a separate,
/// never-shown export web view.</summary>
public static class FormattedCopy
{
    /// <summary>The styled fragment for the clipboard: <paramref name="markdown"/> rendered
    /// as for the editor, with its computed style inlined when the theme is known. Falls
    /// back to the bare render with the stylesheet prepended rather than failing the copy.</summary>
    public static async Task<string> BuildHtmlAsync(string markdown, string? css)
    {
        string html = MarkdownRenderer.Render(markdown);
        if (string.IsNullOrWhiteSpace(css))
        {
            return html;
        }
        return await InlineAsync(html, css)
            ?? "<style>" + css + "</style>\n" + html;
    }

    /// <summary>Inlines <paramref name="css"/>&#39;s computed values into every element of
    /// <paramref name="fragment"/> by evaluating script in a loaded export document.
    /// Returns null when the web view never produces the fragment.</summary>
    private static async Task<string?> InlineAsync(string fragment, string css)
    {
        WebView? view = await ExportDocumentView.LoadAsync(
            string.Empty, /* documentFolder */ null, extraCss: css);
        if (view is null)
        {
            return null;
        }
        try
        {
            // Serialized so quote characters in the fragment cannot break the script out of
            // its argument. JSON is a subset of JavaScript literal syntax.
            string script = InlineScript(fragment);
            JavaScriptCore.Value? result = await view.EvaluateJavascriptAsync(script);
            return result is { } value && value.IsString() ? value.ToString() : null;
        }
        catch (Exception)
        {
            return null; // The bare render is the fallback.
        }
        finally
        {
            ExportDocumentView.Release(view);
        }
    }

    /// <summary>The script that installs the fragment in the document body, inlines the
    /// values the theme&#39;s stylesheet gives each element, and returns the body&#39;s HTML.</summary>
    internal static string InlineScript(string fragment)
    {
        // Every property the theme sheet declares is read for each element with the sheet
        // on, then again with it disabled; where the two differ, the themed value is set
        // inline, so the copy keeps the theme's look without its stylesheet.
        string script =
            "(function(fragment){" +
                "document.body.innerHTML=fragment;" +
                "var own=document.getElementById('markdly-theme-css');" +
                "if(!own||!own.sheet)return null;" +
                "var props=[],seen={};" +
                "(function walk(rules){" +
                    "for(var i=0;i<rules.length;i++){" +
                        "var r=rules[i];" +
                        "if(r.style)for(var j=0;j<r.style.length;j++){" +
                            "var p=r.style[j];" +
                            "if(!seen[p]){seen[p]=1;props.push(p);}" +
                        "}" +
                        "if(r.cssRules)walk(r.cssRules);" +
                    "}" +
                "})(own.sheet.cssRules);" +
                "var els=document.body.querySelectorAll('*'),on=[],k,j,cs;" +
                "for(k=0;k<els.length;k++){" +
                    "cs=getComputedStyle(els[k]);" +
                    "var row=[];" +
                    "for(j=0;j<props.length;j++)row.push(cs.getPropertyValue(props[j]));" +
                    "on.push(row);" +
                "}" +
                "own.sheet.disabled=true;" +
                "for(k=0;k<els.length;k++){" +
                    "cs=getComputedStyle(els[k]);" +
                    "for(j=0;j<props.length;j++){" +
                        "if(cs.getPropertyValue(props[j])!==on[k][j])" +
                            "els[k].style.setProperty(props[j],on[k][j]);" +
                    "}" +
                "}" +
                "return document.body.innerHTML;" +
            "})(" + System.Text.Json.JsonSerializer.Serialize(fragment) + ")";
        return script;
    }
}
