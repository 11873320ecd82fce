// Stands in for the account service's sign-in: browser authorize page redirecting to the app's loopback listener,
// PKCE (S256) token exchange and refresh, sign-out, and install tokens (create/list/revoke/redeem).
using System.Security.Cryptography;
using System.Text;

namespace StandIn;

public static class AuthApi
{
    public static void Map(WebApplication app, Store store)
    {
        app.MapGet("/auth/authorize", (HttpRequest r) =>
        {
            var q = r.Query;
            string redirect = q["redirect_uri"].ToString(), challenge = q["code_challenge"].ToString();
            if (!Uri.TryCreate(redirect, UriKind.Absolute, out var to) || to.Scheme != "http" || !to.IsLoopback)
                return Store.Error(400, "invalid_redirect_uri", "redirect_uri must be http on the loopback address.");
            // An empty code_challenge_method is taken as S256 in this stub. Under OAuth PKCE, a
            // missing method means plain.
            if (challenge.Length == 0 || q["code_challenge_method"].ToString() is not ("S256" or ""))
                return Store.Error(400, "invalid_request", "PKCE S256 code_challenge is required.");
            var email = q["login_hint"].ToString();
            if (email.Length == 0) email = Environment.GetEnvironmentVariable("LANVABEX_SIGNIN_EMAIL") ?? "tester@lanvabex.test";
            var account = store.AccountFor(email);
            var code = Store.NewToken("code_");
            store.Do(() => store.Codes[code] = new AuthCode { AccountId = account.Id, Challenge = challenge, RedirectUri = redirect, Expires = DateTimeOffset.UtcNow.AddMinutes(5) });
            var back = redirect + (redirect.Contains('?') ? "&" : "?") + "code=" + Uri.EscapeDataString(code) + "&state=" + Uri.EscapeDataString(q["state"].ToString());
            return Results.Redirect(back);
        });

        app.MapPost("/auth/token", async (HttpRequest r) =>
        {
            var b = await Store.Body(r);
            Session? s = Store.Str(b, "grant_type") switch
            {
                "authorization_code" => store.Do(() =>
                {
                    var code = Store.Str(b, "code") ?? "";
                    if (!store.Codes.Remove(code, out var c) || c.Expires < DateTimeOffset.UtcNow) return null;
                    var redirect = Store.Str(b, "redirect_uri");
                    // A token request that leaves out redirect_uri still passes here. OAuth 2.0
                    // requires it whenever the authorize request carried one.
                    if (redirect != null && c.RedirectUri != null && redirect != c.RedirectUri) return null;
                    var hash = SHA256.HashData(Encoding.ASCII.GetBytes(Store.Str(b, "code_verifier") ?? ""));
                    var expected = Convert.ToBase64String(hash).TrimEnd('=').Replace('+', '-').Replace('/', '_');
                    return expected == c.Challenge ? store.NewSession(c.AccountId) : null;
                }),
                "refresh_token" => store.Do(() =>
                {
                    var old = store.Sessions.FirstOrDefault(x => x.Refresh == Store.Str(b, "refresh_token") && !x.Revoked);
                    if (old == null) return null;
                    old.Revoked = true;
                    return store.NewSession(old.AccountId);
                }),
                _ => null,
            };
            if (s == null) return Store.Error(400, "invalid_grant", "The code, verifier or refresh token is not valid.");
            var a = store.Accounts[s.AccountId];
            return Results.Json(new
            {
                access_token = s.Access, refresh_token = s.Refresh, token_type = "Bearer", expires_in = 3600, expires_at = s.AccessExpires,
                account = new { taldato_id = a.Id, email = a.Email },
            });
        });

        app.MapPost("/auth/sign-out", async (HttpRequest r) =>
        {
            var h = r.Headers.Authorization.ToString();
            var token = h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? h[7..].Trim() : "";
            var refresh = Store.Str(await Store.Body(r), "refresh_token");
            store.Do(() => store.Sessions.Where(x => x.Access == token || x.Refresh == refresh).Count(x => x.Revoked = true));
            return Results.NoContent();
        });

        app.MapPost("/auth/install-tokens/redeem", async (HttpRequest r) =>
        {
            var b = await Store.Body(r);
            var given = Normalize(Store.Str(b, "token"));
            var challenge = Store.Str(b, "code_challenge");
            var code = store.Do(() =>
            {
                var t = store.InstallTokens.FirstOrDefault(x => Normalize(x.Token) == given);
                if (t == null || t.Revoked || t.ExpiresAt < DateTimeOffset.UtcNow || t.Uses >= t.MaxUses || string.IsNullOrEmpty(challenge)) return null;
                t.Uses++;
                var c = Store.NewToken("code_");
                store.Codes[c] = new AuthCode { AccountId = t.AccountId, Challenge = challenge, Expires = DateTimeOffset.UtcNow.AddMinutes(5) };
                return c;
            });
            return code == null ? Store.Error(400, "invalid_install_token", "This install token is not valid.") : Results.Json(new { code });
        });

        app.MapPost("/api/install-tokens", async (HttpRequest r) =>
        {
            if (store.Caller(r) is not { } a) return Store.Error(401, "unauthorized");
            var b = await Store.Body(r);
            int minutes = int.TryParse(Store.Str(b, "expires_in_minutes"), out var m) ? m : 60, uses = int.TryParse(Store.Str(b, "max_uses"), out var u) ? u : 1;
            if (minutes <= 0 || uses <= 0) return Store.Error(422, "invalid_request", "expires_in_minutes and max_uses must be positive.");
            var token = string.Join("-", Enumerable.Range(0, 4).Select(_ => RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 4)));
            var t = new InstallToken { Id = Store.NewId("it"), Token = token, AccountId = a.Id, Label = Store.Str(b, "label"), CreatedAt = DateTimeOffset.UtcNow, ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(minutes), MaxUses = uses };
            store.Do(() => { store.InstallTokens.Add(t); return t; });
            return Results.Json(new { id = t.Id, token = t.Token, label = t.Label, created_at = t.CreatedAt, expires_at = t.ExpiresAt, max_uses = t.MaxUses, uses = t.Uses }, statusCode: 201);
        });

        app.MapGet("/api/install-tokens", (HttpRequest r) =>
        {
            if (store.Caller(r) is not { } a) return Store.Error(401, "unauthorized");
            lock (store)
                return Results.Json(new
                {
                    tokens = store.InstallTokens.Where(t => t.AccountId == a.Id && !t.Revoked)
                        .Select(t => new { id = t.Id, label = t.Label, created_at = t.CreatedAt, expires_at = t.ExpiresAt, max_uses = t.MaxUses, uses = t.Uses }).ToList(),
                });
        });

        app.MapDelete("/api/install-tokens/{id?}", (HttpRequest r, string? id) =>
        {
            if (store.Caller(r) is not { } a) return Store.Error(401, "unauthorized");
            var revoked = store.Do(() =>
            {
                var hit = store.InstallTokens.Where(t => t.AccountId == a.Id && !t.Revoked && (id == null || t.Id == id)).ToList();
                hit.ForEach(t => t.Revoked = true);
                return hit.Count;
            });
            return id != null && revoked == 0 ? Store.Error(404, "not_found") : Results.Json(new { revoked });
        });
    }

    static string Normalize(string? token) => new string((token ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
}
