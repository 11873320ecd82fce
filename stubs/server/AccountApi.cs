// Stands in for the account service's account, billing and telemetry calls: whoami, entitlements and access state
// (unpaid unless the test-only call says otherwise), refused trials/gifts/pay-first claims/onboarding passes (unless a test-only call set one), checkout and portal pages
// that take no money, RevenueCat's subscriber read (never active), activation poll, review-mode filing, diagnostics upload, app events, error firehose and PostHog capture.
using System.Text.Json.Nodes;

namespace StandIn;

public static class AccountApi
{
    public static void Map(WebApplication app, Store store)
    {
        string Base(HttpRequest r) => r.Scheme + "://" + r.Host;
        string? App(HttpRequest r) => r.Query["app"].ToString() is { Length: > 0 } s ? s.ToLowerInvariant() : null;

        app.MapMethods("/health", new[] { "GET", "HEAD" }, () => Results.Json(new { ok = true }));

        app.MapGet("/api/whoami", (HttpRequest r) => store.Caller(r) is { } a
            ? Results.Json(new { taldato_id = a.Id, email = a.Email, created_at = a.CreatedAt }) : Store.Error(401, "unauthorized"));

        app.MapGet("/api/entitlements", (HttpRequest r) => store.Caller(r) is { } a
            ? Results.Json(new { app = App(r), entitlements = Store.Entitlements(a, App(r)), trial = store.TrialJson(a, App(r)), paid = store.Paid(a, App(r)) })
            : Store.Error(401, "unauthorized"));

        app.MapGet("/api/access-state", (HttpRequest r) => store.Caller(r) is { } a
            ? Results.Json(new { app = App(r), state = store.Paid(a, App(r)) ? "paid" : "unpaid", entitled = store.Paid(a, App(r)), trial = store.TrialJson(a, App(r)), taldato_id = a.Id, email = a.Email })
            : Store.Error(401, "unauthorized"));

        app.MapGet("/api/trials", (HttpRequest r) => store.Caller(r) is null ? Store.Error(401, "unauthorized") : Results.Json(new { trial = store.TrialJson(store.Caller(r)!, App(r)) }));
        foreach (var path in new[] { "/api/trials", "/api/trials/extend" })
            app.MapPost(path, (HttpRequest r) => store.Caller(r) is null ? Store.Error(401, "unauthorized")
                : Store.Error(403, "trial_unavailable", "Trials are not available for this account."));
        app.MapPost("/api/offers/claim", (HttpRequest r) => store.Caller(r) is null ? Store.Error(401, "unauthorized")
            : Store.Error(403, "offer_unavailable", "This offer is not available for this account."));
        app.MapPost("/api/payfirst/claims/consume", (HttpRequest r) => store.Caller(r) is null ? Store.Error(401, "unauthorized")
            : Store.Error(404, "claim_not_found", "No pay-first claim matches this token."));
        app.MapGet("/api/offers/setup", (HttpRequest r) => store.Caller(r) is null ? Store.Error(401, "unauthorized")
            : Store.Error(404, "no_offer_setup", "No offer setup is published for this app; the built-in offers apply."));
        app.MapPost("/api/onboarding/pass", async (HttpRequest r) =>
        {
            if (store.Caller(r) is not { } a) return Store.Error(401, "unauthorized");
            var slug = Store.Str(await Store.Body(r), "app")?.ToLowerInvariant() ?? "";
            return a.Passes.TryGetValue(slug, out var until)
                ? Results.Json(new { app = slug, active = DateTimeOffset.UtcNow < until, expires_at = until })
                : Store.Error(403, "pass_unavailable", "No onboarding pass is available for this account.");
        });

        app.MapGet("/api/app-data-token", (HttpRequest r) =>
        {
            if (store.Caller(r) is not { } a) return Store.Error(401, "unauthorized");
            var k = store.Keep("app-data-tokens", a.Id, new JsonObject { ["token"] = Store.NewToken("adt_"), ["app"] = App(r) });
            return Results.Json(new { token = k.Data["token"]!.GetValue<string>(), expires_at = k.At.AddHours(1) });
        });

        app.MapPost("/api/checkout/sessions", async (HttpRequest r) =>
        {
            if (store.Caller(r) is not { } a) return Store.Error(401, "unauthorized");
            var b = await Store.Body(r);
            var k = store.Keep("checkout", a.Id, new JsonObject { ["app"] = Store.Str(b, "app"), ["plan"] = Store.Str(b, "plan"), ["return_url"] = Store.Str(b, "return_url") });
            return Results.Json(new { id = k.Id, url = Base(r) + "/checkout/" + k.Id, app = Store.Str(b, "app"), plan = Store.Str(b, "plan"), status = "open" }, statusCode: 201);
        });
        app.MapGet("/api/checkout/sessions/{id}", (HttpRequest r, string id) =>
        {
            if (store.Caller(r) is not { } a) return Store.Error(401, "unauthorized");
            lock (store)
                return store.Of("checkout").Any(k => k.Id == id && k.AccountId == a.Id)
                    ? Results.Json(new { id, status = "open", paid = false }) : Store.Error(404, "not_found");
        });
        app.MapGet("/checkout/{id}", (string id) => Page("Checkout", $"Checkout session {id}. This stand-in takes no payment; nothing is bought here."));

        app.MapPost("/api/activation/poll", async (HttpRequest r) =>
        {
            if (store.Caller(r) is not { } a) return Store.Error(401, "unauthorized");
            var appSlug = Store.Str(await Store.Body(r), "app")?.ToLowerInvariant() ?? App(r);
            var paid = store.Paid(a, appSlug);
            return Results.Json(new { status = paid ? "active" : "pending", paid, entitlements = Store.Entitlements(a, appSlug) });
        });

        app.MapGet("/api/portal", (HttpRequest r) => store.Caller(r) is null ? Store.Error(401, "unauthorized") : Results.Json(new { url = Base(r) + "/portal" }));
        app.MapGet("/portal", () => Page("Subscription", "No subscription is managed by this stand-in."));

        app.MapGet("/api/review-mode", (HttpRequest r) => store.Caller(r) is null ? Store.Error(401, "unauthorized")
            : Environment.GetEnvironmentVariable("LANVABEX_REVIEW_MODE") == "off"
                ? Results.Json(new { reviewMode = false, reason = "not_enrolled" }) : Results.Json(new { reviewMode = true, team = false }));

        app.MapPost("/api/review-mode/items", async (HttpRequest r) =>
        {
            if (store.Caller(r) is not { } a) return Store.Error(401, "unauthorized");
            if (!r.HasFormContentType) return Store.Error(400, "bad_request", "multipart/form-data expected.");
            var form = await r.ReadFormAsync();
            if (string.IsNullOrWhiteSpace(form["body"]) && string.IsNullOrWhiteSpace(form["title"])) return Store.Error(422, "empty", "A review needs a title or a body.");
            var fields = new JsonObject();
            foreach (var (key, v) in form) fields[key] = v.ToString();
            var files = new JsonArray(form.Files.Select(f => (JsonNode)new JsonObject { ["name"] = f.Name, ["file_name"] = f.FileName, ["content_type"] = f.ContentType, ["length"] = f.Length }).ToArray());
            var k = store.Keep("review-items", a.Id, new JsonObject { ["fields"] = fields, ["files"] = files, ["taldato_id"] = a.Id });
            var destination = form["destination"].ToString();
            return Results.Json(new { id = k.Id, number = k.Number, url = $"https://{r.Host}/review-mode/items/{k.Number}", workflow = destination.Length > 0 ? destination : "submitted", attached = form.Files.Count });
        });
        app.MapGet("/api/review-mode/items", (HttpRequest r) =>
        {
            if (store.Caller(r) is not { } a) return Store.Error(401, "unauthorized");
            lock (store)
                return Results.Json(new { items = store.Of("review-items").Where(k => k.AccountId == a.Id).Select(k => new { id = k.Id, number = k.Number, created_at = k.At, k.Data }).ToList() });
        });
        app.MapGet("/review-mode/items/{n:long}", (long n) =>
        {
            lock (store)
                return store.Of("review-items").FirstOrDefault(k => k.Number == n) is { } k
                    ? Page($"Review #{n}", k.Data["fields"]?["title"]?.ToString() + "\n\n" + k.Data["fields"]?["body"]) : Results.NotFound();
        });

        app.MapPost("/diagnostics", async (HttpRequest r) =>
        {
            if (store.Caller(r) is not { } a) return Store.Error(401, "unauthorized", "Sign in to send a report.");
            if (!r.HasFormContentType) return Store.Error(400, "bad_request", "multipart/form-data expected.");
            var form = await r.ReadFormAsync();
            var blob = form.Files.GetFile("blob");
            if (blob == null || string.IsNullOrEmpty(form["metadata"])) return Store.Error(400, "bad_request", "metadata and blob are required.");
            var code = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(4));
            code = code[..4] + "-" + code[4..];
            store.Keep("diagnostics", a.Id, new JsonObject { ["short_code"] = code, ["metadata"] = Parse(form["metadata"].ToString()), ["blob_name"] = blob.FileName, ["blob_length"] = blob.Length });
            return Results.Json(new { short_code = code });
        });

        // Capture, batch and /i/v0/e/ answer with status 1, as PostHog's ingestion does. Here the
        // events are only kept in the store, where /test/log/capture reads them back; nothing is
        // forwarded.
        foreach (var (path, kind) in new[] { ("/api/app-events", "app-events"), ("/api/firehose", "firehose"), ("/capture/", "capture"), ("/batch/", "capture"), ("/i/v0/e/", "capture") })
            app.MapPost(path, async (HttpRequest r) =>
            {
                var text = await new StreamReader(r.Body).ReadToEndAsync();
                var headers = new JsonObject();
                foreach (var h in new[] { "X-Lanvabex-App-Slug", "X-Lanvabex-Platform", "X-Lanvabex-App-Version", "X-TaldaTo-Id", "Content-Type" })
                    if (r.Headers[h].ToString() is { Length: > 0 } v) headers[h] = v;
                var body = Parse(text);
                store.Keep(kind, store.Caller(r)?.Id ?? "", new JsonObject { ["headers"] = headers, ["body"] = body });
                var n = body is JsonObject o && o["events"] is JsonArray arr ? arr.Count : 1;
                return kind switch
                {
                    "capture" => Results.Json(new { status = 1 }),
                    "firehose" => Results.Json(new { accepted = n }, statusCode: 202),
                    _ => Results.Json(new { ok = true }, statusCode: 202),
                };
            });
        // RevenueCat's subscriber read (Stickily, Diskaroo): a billing stand-in, so no entitlement is ever active there.
        app.MapGet("/v1/subscribers/{id}", (string id) => Results.Json(new
        {
            request_date = DateTimeOffset.UtcNow,
            subscriber = new { original_app_user_id = id, entitlements = new { }, subscriptions = new { }, non_subscriptions = new { } },
        }));
        app.MapGet("/api/geo", () => Results.Json(new { country = "ZZ", eu = false }));

        app.MapGet("/test/log/{kind}", (string kind) =>
        {
            lock (store)
                return Results.Json(new { items = store.Of(kind).Select(k => new { id = k.Id, at = k.At, taldato_id = k.AccountId, k.Data }).ToList() });
        });
        app.MapPost("/test/entitlements", async (HttpRequest r) =>
        {
            var b = await Store.Body(r);
            var slug = (Store.Str(b, "app") ?? Store.Str(b, "slug"))?.ToLowerInvariant();
            var email = Store.Str(b, "email");
            var id = Store.Str(b, "account_id") ?? Store.Str(b, "accountId");
            if (slug == null || (email == null && id == null)) return Store.Error(400, "bad_request", "app and email or account_id are required.");
            var a = id != null ? store.Accounts.GetValueOrDefault(id) : store.AccountFor(email!);
            if (a == null) return Store.Error(404, "not_found");
            var paid = Store.Str(b, "paid") != "false";
            store.Do(() => paid ? a.PaidApps.Add(slug) : a.PaidApps.Remove(slug));
            return Results.Json(new { taldato_id = a.Id, app = slug, paid });
        });
        app.MapPost("/test/trial", async (HttpRequest r) =>
        {
            var b = await Store.Body(r);
            var slug = (Store.Str(b, "app") ?? Store.Str(b, "slug"))?.ToLowerInvariant();
            var email = Store.Str(b, "email");
            if (slug == null || email == null || !DateTimeOffset.TryParse(Store.Str(b, "expires_at"), out var ends))
                return Store.Error(400, "bad_request", "app, email and expires_at are required.");
            var a = store.AccountFor(email);
            var t = new Trial { Kind = Store.Str(b, "kind") ?? "active", ExpiresAt = ends, ExtensionAvailable = Store.Str(b, "extension_available") == "true",
                StartedAt = DateTimeOffset.TryParse(Store.Str(b, "started_at"), out var from) ? from : DateTimeOffset.UtcNow };
            store.Do(() => a.Trials[slug] = t);
            return Results.Json(new { taldato_id = a.Id, app = slug, trial = store.TrialJson(a, slug) });
        });
        app.MapPost("/test/onboarding-pass", async (HttpRequest r) =>
        {
            var b = await Store.Body(r);
            var slug = (Store.Str(b, "app") ?? Store.Str(b, "slug"))?.ToLowerInvariant();
            var email = Store.Str(b, "email");
            if (slug == null || email == null) return Store.Error(400, "bad_request", "app and email are required.");
            var a = store.AccountFor(email);
            var until = DateTimeOffset.UtcNow.AddMinutes(int.TryParse(Store.Str(b, "minutes"), out var m) ? m : 30);
            store.Do(() => a.Passes[slug] = until);
            return Results.Json(new { taldato_id = a.Id, app = slug, expires_at = until });
        });
        app.MapPost("/test/reset", () => store.Do(() =>
        {
            store.Accounts.Clear(); store.Sessions.Clear(); store.Codes.Clear(); store.InstallTokens.Clear(); store.Kinds.Clear();
            return Results.NoContent();
        }));
    }

    static JsonNode? Parse(string text)
    {
        try { return JsonNode.Parse(text); } catch (System.Text.Json.JsonException) { return text; }
    }

    public static IResult Page(string title, string text) => Results.Content(
        $"<!doctype html><html><head><title>{System.Net.WebUtility.HtmlEncode(title)}</title></head><body><h1>{System.Net.WebUtility.HtmlEncode(title)}</h1><pre>{System.Net.WebUtility.HtmlEncode(text)}</pre></body></html>", "text/html");
}
