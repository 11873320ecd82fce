// Stands in for the apps' cloud services: Markdly's document library, Stickily's Auto Sticki clipboard and NorlaTo's
// screenshot library, share links and clipboard (Pro-only: accounts not paid for the app get 402), and Stickily's
// Sticki sync and share links (any signed-in account).
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace StandIn;

public static class CloudApi
{
    static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    public static void Map(WebApplication app, Store store)
    {
        // The signed-in, paid (or trial / onboarding-pass) account behind the request, or the error answer.
        (Account? A, IResult? Error) Gate(HttpRequest r, string slug) => store.Caller(r) is not { } a
            ? (null, Results.Json(new { error = "Sign in to use the cloud library.", code = "unauthorized" }, statusCode: 401))
            : store.Usable(a, slug) ? (a, null) : (null, Results.Json(new { error = "A Pro subscription is required for this.", code = "payment_required" }, statusCode: 402));
        Kept? Find(string kind, Account a, string id) { lock (store) return store.Of(kind).FirstOrDefault(k => k.Id == id && k.AccountId == a.Id); }
        JsonObject View(Kept k, params string[] drop)
        {
            var o = (JsonObject)k.Data.DeepClone();
            o["id"] = k.Id;
            foreach (var d in drop) o.Remove(d);
            return o;
        }
        List<Kept> Rows(string kind, Account a) { lock (store) return store.Of(kind).Where(k => k.AccountId == a.Id).OrderByDescending(k => k.Number).ToList(); }

        // Markdly: /api/markdly/library
        const string Lib = "markdly-library";
        app.MapGet("/api/markdly/library", (HttpRequest r) =>
        {
            var (a, err) = Gate(r, "markdly"); if (a == null) return err!;
            long since = long.TryParse(r.Query["since"], out var s) ? s : 0;
            int limit = int.TryParse(r.Query["limit"], out var l) && l > 0 ? l : 500;
            return Results.Json(new
            {
                documents = Rows(Lib, a).Where(k => !k.Data["deleted"]!.GetValue<bool>() && k.Data["updatedAt"]!.GetValue<long>() > since).Take(limit).Select(k => View(k, "content")).ToList(),
                limit,
            });
        });
        app.MapPost("/api/markdly/library", async (HttpRequest r) =>
        {
            var (a, err) = Gate(r, "markdly"); if (a == null) return err!;
            var b = await Store.Body(r);
            var content = Store.Str(b, "content");
            if (content == null) return Results.Json(new { error = "content is required.", code = "invalid_request" }, statusCode: 400);
            var doc = new JsonObject { ["title"] = Store.Str(b, "title") ?? "Untitled", ["version"] = 0, ["createdAt"] = Now, ["deleted"] = false };
            Write(doc, content, b);
            return Results.Json(View(store.Keep(Lib, a.Id, doc)), statusCode: 201);
        });
        app.MapMethods("/api/markdly/library/{id}", new[] { "GET", "PUT", "DELETE" }, async (HttpRequest r, string id) =>
        {
            var (a, err) = Gate(r, "markdly"); if (a == null) return err!;
            var k = Find(Lib, a, id);
            if (k == null || k.Data["deleted"]!.GetValue<bool>()) return Results.Json(new { error = "Document not found.", code = "not_found" }, statusCode: 404);
            if (r.Method == "GET") return Results.Json(View(k));
            var b = r.Method == "PUT" ? await Store.Body(r) : null;
            return store.Do(() =>
            {
                if (b == null)
                {
                    k.Data["deleted"] = true;
                    k.Data["deletedAt"] = Now;
                    return Results.Json(new { id, deleted = true, deletedAt = k.Data["deletedAt"]!.GetValue<long>() });
                }
                if (Store.Str(b, "baseVersion") != k.Data["version"]!.ToJsonString())
                    return Results.Json(new { error = "The cloud copy changed since you opened it.", code = "version_conflict", server = View(k) }, statusCode: 409);
                if (Store.Str(b, "title") is { } t) k.Data["title"] = t;
                Write(k.Data, Store.Str(b, "content") ?? "", b);
                return Results.Json(View(k));
            });
        });

        // Stickily: /api/stickily/clipboard
        const string Clip = "stickily-clipboard";
        app.MapGet("/api/stickily/clipboard", (HttpRequest r) =>
        {
            var (a, err) = Gate(r, "stickily"); if (a == null) return err!;
            int limit = int.TryParse(r.Query["limit"], out var l) && l > 0 ? l : 50;
            return Results.Json(new { items = Rows(Clip, a).Take(limit).Select(k => View(k)).ToList() });
        });
        app.MapPost("/api/stickily/clipboard", async (HttpRequest r) =>
        {
            var (a, err) = Gate(r, "stickily"); if (a == null) return err!;
            var b = await Store.Body(r);
            if (string.IsNullOrEmpty(Store.Str(b, "deviceId"))) return Store.Error(400, "deviceId is required.");
            b["contentType"] ??= "text";
            b["createdAt"] = Now;
            return Results.Json(new { item = View(store.Keep(Clip, a.Id, b)) }, statusCode: 201);
        });
        app.MapDelete("/api/stickily/clipboard/{id?}", (HttpRequest r, string? id) =>
        {
            var (a, err) = Gate(r, "stickily"); if (a == null) return err!;
            var n = store.Do(() => store.Of(Clip).RemoveAll(k => k.AccountId == a.Id && (id == null || k.Id == id)));
            return id != null && n == 0 ? Store.Error(404, "Item not found.") : Results.NoContent();
        });

        // Stickily: /api/stickily/stickis (sync for any signed-in account; the client keeps the free-tier caps)
        const string Notes = "stickily-stickis";
        Kept? Note(Account a, string id) => Find(Notes, a, id);
        app.MapGet("/api/stickily/stickis", (HttpRequest r) =>
        {
            if (store.Caller(r) is not { } a) return Store.Error(401, "unauthorized");
            return Results.Json(new { stickis = Rows(Notes, a).Select(k => View(k, "_attachment", "_share")).ToList() });
        });
        app.MapPut("/api/stickily/stickis/{id}", async (HttpRequest r, string id) =>
        {
            if (store.Caller(r) is not { } a) return Store.Error(401, "unauthorized");
            if ((await Store.Body(r))["sticki"] is not JsonObject sticki) return Store.Error(400, "sticki is required.");
            return Results.Json(store.Do(() =>
            {
                var k = Note(a, id);
                if (k == null) store.Of(Notes).Add(k = new Kept { Id = id, AccountId = a.Id, At = DateTimeOffset.UtcNow });
                foreach (var keep in new[] { "_attachment", "_share" })
                    if (k.Data[keep] is JsonNode n) sticki[keep] = n.DeepClone();
                k.Data = (JsonObject)sticki.DeepClone();
                k.Number = store.Of(Notes).Max(x => x.Number) + 1;
                return View(k, "_attachment", "_share");
            }));
        });
        app.MapDelete("/api/stickily/stickis/{id}", (HttpRequest r, string id) =>
        {
            if (store.Caller(r) is not { } a) return Store.Error(401, "unauthorized");
            return store.Do(() => store.Of(Notes).RemoveAll(k => k.AccountId == a.Id && k.Id == id)) == 0 ? Store.Error(404, "not_found") : Results.NoContent();
        });
        app.MapMethods("/api/stickily/stickis/{id}/attachment", new[] { "GET", "PUT", "DELETE" }, async (HttpRequest r, string id) =>
        {
            if (store.Caller(r) is not { } a) return Store.Error(401, "unauthorized");
            if (Note(a, id) is not { } k) return Store.Error(404, "not_found");
            if (r.Method == "GET")
                return k.Data["_attachment"] is JsonNode n ? Results.Bytes(Convert.FromBase64String(n.GetValue<string>()), "application/octet-stream") : Store.Error(404, "not_found");
            if (r.Method == "DELETE")
                return store.Do(() => k.Data.Remove("_attachment")) ? Results.NoContent() : Store.Error(404, "not_found");
            using var ms = new MemoryStream();
            await r.Body.CopyToAsync(ms);
            store.Do(() => k.Data["_attachment"] = Convert.ToBase64String(ms.ToArray()));
            return Results.Json(new { id, attachmentSizeBytes = ms.Length });
        });
        app.MapMethods("/api/stickily/stickis/{id}/share", new[] { "GET", "PUT", "DELETE" }, async (HttpRequest r, string id) =>
        {
            if (store.Caller(r) is not { } a) return Store.Error(401, "unauthorized");
            if (Note(a, id) is not { } k) return Store.Error(404, "not_found");
            var allowEdit = r.Method == "PUT" && (await Store.Body(r))["allowEdit"]?.ToJsonString() == "true";
            return Results.Json(store.Do(() =>
            {
                if (r.Method == "DELETE") k.Data.Remove("_share");
                if (r.Method == "PUT")
                    k.Data["_share"] = new JsonObject { ["shared"] = true, ["url"] = $"{r.Scheme}://{r.Host}/sticki/{Store.NewToken("")}", ["allowEdit"] = allowEdit, ["createdAt"] = (k.Data["_share"]?["createdAt"] ?? DateTimeOffset.UtcNow).DeepClone() };
                return k.Data["_share"]?.DeepClone() ?? new JsonObject { ["shared"] = false };
            }));
        });

        // NorlaTo: /api/norlato/screenshots, /share-links, /clipboard
        const string Shots = "norlato-screenshots", Shares = "norlato-shares", PhoneClip = "norlato-clipboard";
        app.MapPost("/api/norlato/screenshots", async (HttpRequest r) =>
        {
            var (a, err) = Gate(r, "norlato"); if (a == null) return err!;
            if (!r.HasFormContentType) return Store.Error(400, "multipart/form-data expected.");
            var form = await r.ReadFormAsync();
            if (form.Files.Count == 0) return Store.Error(400, "An image is required.");
            var f = form.Files.GetFile("image") ?? form.Files[0];
            var captureId = form["captureId"].ToString();
            lock (store)
                if (captureId.Length > 0 && store.Of(Shots).FirstOrDefault(k => k.AccountId == a.Id && k.Data["captureId"]?.GetValue<string>() == captureId) is { } same)
                    return Results.Json(View(same, "bytes"));
            using var ms = new MemoryStream();
            await f.CopyToAsync(ms);
            var o = new JsonObject { ["captureId"] = captureId, ["fileName"] = form["fileName"].ToString() is { Length: > 0 } n ? n : f.FileName, ["contentType"] = f.ContentType, ["capturedAt"] = long.TryParse(form["capturedAt"], out var c) ? c : Now, ["updatedAt"] = Now, ["bytes"] = Convert.ToBase64String(ms.ToArray()) };
            return Results.Json(View(store.Keep(Shots, a.Id, o), "bytes"), statusCode: 201);
        });
        app.MapPost("/api/norlato/devices", async (HttpRequest r) =>
        {
            if (store.Caller(r) is not { } a) return Store.Error(401, "unauthorized");
            var b = await Store.Body(r);
            if (string.IsNullOrEmpty(Store.Str(b, "deviceId"))) return Store.Error(400, "deviceId is required.");
            store.Do(() => store.Of("norlato-devices").RemoveAll(k => k.AccountId == a.Id && k.Data["deviceId"]?.GetValue<string>() == Store.Str(b, "deviceId")));
            return Results.Json(View(store.Keep("norlato-devices", a.Id, b)));
        });
        app.MapGet("/api/norlato/screenshots", (HttpRequest r) =>
        {
            var (a, err) = Gate(r, "norlato"); if (a == null) return err!;
            int limit = int.TryParse(r.Query["limit"], out var l) && l > 0 ? l : 100;
            return Results.Json(new { screenshots = Rows(Shots, a).Where(k => k.Data["deletedAt"] is null).Take(limit).Select(k => View(k, "bytes")).ToList() });
        });
        app.MapGet("/api/norlato/screenshots/deleted", (HttpRequest r) =>
        {
            var (a, err) = Gate(r, "norlato"); if (a == null) return err!;
            long since = long.TryParse(r.Query["since"], out var s) ? s : 0;
            return Results.Json(new { deleted = Rows(Shots, a).Where(k => k.Data["deletedAt"]?.GetValue<long>() > since).Select(k => new { id = k.Id, deletedAt = k.Data["deletedAt"]!.GetValue<long>() }).ToList(), now = Now });
        });
        app.MapGet("/api/norlato/screenshots/{id}/{what:regex(^(image|thumbnail)$)}", (HttpRequest r, string id) =>
        {
            var (a, err) = Gate(r, "norlato"); if (a == null) return err!;
            return Find(Shots, a, id) is { } k && k.Data["deletedAt"] is null
                ? Results.Bytes(Convert.FromBase64String(k.Data["bytes"]!.GetValue<string>()), k.Data["contentType"]?.GetValue<string>() ?? "image/png")
                : Store.Error(404, "Screenshot not found.");
        });
        app.MapDelete("/api/norlato/screenshots/{id}", (HttpRequest r, string id) =>
        {
            var (a, err) = Gate(r, "norlato"); if (a == null) return err!;
            if (Find(Shots, a, id) is not { } k || k.Data["deletedAt"] is not null) return Store.Error(404, "Screenshot not found.");
            store.Do(() => { k.Data["deletedAt"] = Now; k.Data.Remove("bytes"); store.Of(Shares).RemoveAll(s => s.Data["screenshotId"]!.GetValue<string>() == id); return 0; });
            return Results.NoContent();
        });
        app.MapPost("/api/norlato/screenshots/{id}/share", async (HttpRequest r, string id) =>
        {
            var (a, err) = Gate(r, "norlato"); if (a == null) return err!;
            if (Find(Shots, a, id) is not { } shot || shot.Data["deletedAt"] is not null) return Store.Error(404, "Screenshot not found.");
            var hours = int.TryParse(Store.Str(await Store.Body(r), "hours"), out var h) ? h : 0;
            var token = Store.NewToken("");
            var o = new JsonObject { ["screenshotId"] = id, ["fileName"] = shot.Data["fileName"]?.DeepClone(), ["token"] = token, ["url"] = $"{r.Scheme}://{r.Host}/s/{token}", ["createdAt"] = Now, ["expiresAt"] = hours > 0 ? Now + hours * 3600_000L : null, ["viewCount"] = 0, ["maxViews"] = null };
            return Results.Json(View(store.Keep(Shares, a.Id, o)), statusCode: 201);
        });
        app.MapGet("/api/norlato/screenshots/{id}/share", (HttpRequest r, string id) =>
        {
            var (a, err) = Gate(r, "norlato"); if (a == null) return err!;
            return Results.Json(new { links = Rows(Shares, a).Where(k => k.Data["screenshotId"]!.GetValue<string>() == id).Select(k => View(k)).ToList() });
        });
        app.MapGet("/api/norlato/share-links", (HttpRequest r) =>
        {
            var (a, err) = Gate(r, "norlato"); if (a == null) return err!;
            return Results.Json(new { links = Rows(Shares, a).Select(k => View(k)).ToList() });
        });
        app.MapDelete("/api/norlato/screenshots/{id}/share", (HttpRequest r, string id) =>
        {
            var (a, err) = Gate(r, "norlato"); if (a == null) return err!;
            var token = r.Query["token"].ToString();
            var n = store.Do(() => store.Of(Shares).RemoveAll(k => k.AccountId == a.Id && k.Data["screenshotId"]!.GetValue<string>() == id && k.Data["token"]!.GetValue<string>() == token));
            return n == 0 ? Store.Error(404, "Link not found.") : Results.NoContent();
        });
        app.MapGet("/s/{token}", (string token) =>
        {
            var (shot, ok) = store.Do(() =>
            {
                var link = store.Of(Shares).FirstOrDefault(k => k.Data["token"]!.GetValue<string>() == token && (k.Data["expiresAt"]?.GetValue<long>() ?? long.MaxValue) > Now);
                if (link == null) return (null, false);
                link.Data["viewCount"] = link.Data["viewCount"]!.GetValue<int>() + 1;
                return (store.Of(Shots).FirstOrDefault(k => k.Id == link.Data["screenshotId"]!.GetValue<string>()), true);
            });
            return ok && shot?.Data["bytes"] is JsonNode bytes ? Results.Bytes(Convert.FromBase64String(bytes.GetValue<string>()), "image/png") : Results.NotFound();
        });
        app.MapPut("/api/norlato/clipboard", async (HttpRequest r) =>
        {
            var (a, err) = Gate(r, "norlato"); if (a == null) return err!;
            if (!r.HasFormContentType) return Store.Error(400, "multipart/form-data expected.");
            var form = await r.ReadFormAsync();
            if (form.Files.GetFile("image") is not { } f || f.Length > 10 * 1024 * 1024) return Store.Error(413, "The image is missing or larger than 10 MiB.");
            var o = new JsonObject { ["fileName"] = form["fileName"].ToString(), ["deviceId"] = form["deviceId"].ToString(), ["format"] = form["format"].ToString(), ["length"] = f.Length, ["platform"] = "linux" };
            store.Do(() => store.Of(PhoneClip).RemoveAll(k => k.AccountId == a.Id));
            return Results.Json(View(store.Keep(PhoneClip, a.Id, o)));
        });
        // Only a phone's upload would be answered here; desktop uploads are not from a phone.
        app.MapGet("/api/norlato/clipboard", (HttpRequest r) => Gate(r, "norlato") is (null, var err) ? err! : Results.NoContent());
    }

    static void Write(JsonObject doc, string content, JsonObject body)
    {
        doc["content"] = content;
        doc["version"] = doc["version"]!.GetValue<int>() + 1;
        doc["sizeBytes"] = Encoding.UTF8.GetByteCount(content);
        doc["contentSha256"] = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(content))).ToLowerInvariant();
        doc["updatedAt"] = Now;
        doc["updatedByLabel"] = Store.Str(body, "deviceLabel");
    }
}
