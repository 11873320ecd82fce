// Stands in for SayCopyPaste's transcription service: transcribes the uploaded WAV with Debian's pocketsphinx
// (pocketsphinx_continuous -infile) for paid accounts (or an active trial a test call set), answers 402 to unpaid ones, and keeps dictation history.
using System.Diagnostics;
using System.Text.Json.Nodes;

namespace StandIn;

public static class DictationApi
{
    const string Slug = "saycopypaste";
    const int MaxUploadBytes = 25 * 1024 * 1024;

    public static void Map(WebApplication app, Store store)
    {
        app.MapPost("/api/saycopypaste/transcribe", async (HttpRequest r) =>
        {
            if (store.Caller(r) is not { } a) return Store.Error(401, "unauthorized");
            if (!store.Paid(a, Slug) && store.TrialOf(a, Slug) is not { Active: true })
                return Results.Json(new { error = "A SayCopyPaste Pro subscription is required to transcribe.", code = "subscription_required" }, statusCode: 402);
            var ms = new MemoryStream();
            if (r.HasFormContentType)
            {
                var form = await r.ReadFormAsync();
                if (form.Files.Count > 0) await form.Files[0].CopyToAsync(ms);
            }
            else await r.Body.CopyToAsync(ms);
            var wav = ms.ToArray();
            if (wav.Length > MaxUploadBytes) return Results.Json(new { error = "The recording is larger than 25 MiB.", code = "too_large" }, statusCode: 413);
            if (wav.Length < 44 || System.Text.Encoding.ASCII.GetString(wav, 0, 4) != "RIFF" || System.Text.Encoding.ASCII.GetString(wav, 8, 4) != "WAVE")
                return Results.Json(new { error = "The upload is not a WAV file.", code = "bad_audio" }, statusCode: 400);
            var text = await TranscribeAsync(wav);
            return text == null ? Results.Json(new { error = "Transcription is unavailable right now.", code = "service_unavailable" }, statusCode: 503)
                : Results.Json(new { text, isPro = store.Paid(a, Slug) || store.TrialOf(a, Slug)?.Active == true, isPaidPro = store.Paid(a, Slug), trialActive = store.TrialOf(a, Slug)?.Active == true, trialExpiresAt = store.TrialOf(a, Slug)?.ExpiresAt });
        });

        app.MapGet("/api/saycopypaste/dictations", (HttpRequest r) =>
        {
            if (store.Caller(r) is not { } a) return Store.Error(401, "unauthorized");
            var limit = int.TryParse(r.Query["limit"], out var l) && l > 0 ? l : 200;
            lock (store)
                return Results.Json(new { dictations = store.Of("dictations").Where(k => k.AccountId == a.Id).OrderByDescending(k => k.Number).Take(limit).Select(Row).ToList(), limit });
        });

        app.MapPost("/api/saycopypaste/dictations", async (HttpRequest r) =>
        {
            if (store.Caller(r) is not { } a) return Store.Error(401, "unauthorized");
            var b = await Store.Body(r);
            if (string.IsNullOrWhiteSpace(Store.Str(b, "text"))) return Store.Error(422, "empty", "text is required.");
            b["createdAt"] ??= DateTimeOffset.UtcNow;
            b["favorite"] ??= false;
            return Results.Json(Row(store.Keep("dictations", a.Id, b)), statusCode: 201);
        });

        app.MapMethods("/api/saycopypaste/dictations/{id}", new[] { "PATCH", "DELETE" }, async (HttpRequest r, string id) =>
        {
            if (store.Caller(r) is not { } a) return Store.Error(401, "unauthorized");
            var b = r.Method == "PATCH" ? await Store.Body(r) : null;
            return store.Do(() =>
            {
                var k = store.Of("dictations").FirstOrDefault(x => x.Id == id && x.AccountId == a.Id);
                if (k == null) return Store.Error(404, "not_found");
                if (b == null) { store.Of("dictations").Remove(k); return Results.NoContent(); }
                if (b["favorite"] is JsonNode f) k.Data["favorite"] = f.DeepClone();
                return Results.Json(Row(k));
            });
        });
    }

    static JsonObject Row(Kept k)
    {
        var o = (JsonObject)k.Data.DeepClone();
        o["id"] = k.Id;
        return o;
    }

    /// <summary>Runs pocketsphinx on the WAV; its stdout holds one line per utterance. Null when it can't run.</summary>
    static async Task<string?> TranscribeAsync(byte[] wav)
    {
        var file = Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N") + ".wav");
        await File.WriteAllBytesAsync(file, wav);
        try
        {
            var psi = new ProcessStartInfo(Environment.GetEnvironmentVariable("LANVABEX_POCKETSPHINX") ?? "pocketsphinx_continuous")
            { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            foreach (var arg in new[] { "-infile", file, "-logfn", "/dev/null" }) psi.ArgumentList.Add(arg);
            using var p = Process.Start(psi)!;
            _ = p.StandardError.ReadToEndAsync();
            using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(2));
            cts.Token.Register(() => { try { p.Kill(); } catch (InvalidOperationException) { } });
            var output = await p.StandardOutput.ReadToEndAsync();
            await p.WaitForExitAsync();
            return p.ExitCode != 0 ? null : string.Join(" ", output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception) { return null; }
        finally { File.Delete(file); }
    }
}
