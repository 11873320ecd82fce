// Stands in for the account service's database: accounts, sessions, codes, tokens and kept uploads, in memory,
// saved to <LANVABEX_SERVER_DATA>/state.json when that directory is given.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace StandIn;

public sealed class Account { public string Id = ""; public string Email = ""; public DateTimeOffset CreatedAt; public HashSet<string> PaidApps = new(); public Dictionary<string, Trial> Trials = new(); public Dictionary<string, DateTimeOffset> Passes = new(); }
public sealed class Trial { public string Kind = "active"; public DateTimeOffset StartedAt, ExpiresAt; public bool ExtensionAvailable; public bool Active => DateTimeOffset.UtcNow < ExpiresAt; }
public sealed class Session { public string AccountId = ""; public string Access = ""; public string Refresh = ""; public DateTimeOffset AccessExpires; public bool Revoked; }
public sealed class AuthCode { public string AccountId = ""; public string Challenge = ""; public string? RedirectUri; public DateTimeOffset Expires; }
public sealed class InstallToken { public string Id = ""; public string Token = ""; public string AccountId = ""; public string? Label; public DateTimeOffset CreatedAt, ExpiresAt; public int MaxUses, Uses; public bool Revoked; }
public sealed class Kept { public string Id = ""; public string AccountId = ""; public long Number; public DateTimeOffset At; public JsonObject Data = new(); }

public sealed class Store
{
    public Dictionary<string, Account> Accounts = new();
    public List<Session> Sessions = new();
    public Dictionary<string, AuthCode> Codes = new();
    public List<InstallToken> InstallTokens = new();
    /// <summary>Everything else kept per kind: logs (app-events, firehose, capture, diagnostics), review items,
    /// checkout sessions, dictations and cloud rows.</summary>
    public Dictionary<string, List<Kept>> Kinds = new();

    static readonly JsonSerializerOptions Options = new() { IncludeFields = true, WriteIndented = true };
    string? path;

    public static Store Load(string? dir)
    {
        Store s = new();
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
            var file = Path.Combine(dir, "state.json");
            if (File.Exists(file)) s = JsonSerializer.Deserialize<Store>(File.ReadAllText(file), Options) ?? new();
            s.path = file;
        }
        return s;
    }

    /// <summary>Runs a change under the store's lock and saves the result when a data directory is set.</summary>
    public T Do<T>(Func<T> change)
    {
        lock (this)
        {
            var result = change();
            if (path != null) File.WriteAllText(path, JsonSerializer.Serialize(this, Options));
            return result;
        }
    }

    public List<Kept> Of(string kind) => Kinds.TryGetValue(kind, out var l) ? l : Kinds[kind] = new();

    public Kept Keep(string kind, string accountId, JsonObject data) => Do(() =>
    {
        var k = new Kept { Id = NewId(kind[..1]), AccountId = accountId, Number = Of(kind).Select(x => x.Number).DefaultIfEmpty().Max() + 1, At = DateTimeOffset.UtcNow, Data = data };
        Of(kind).Add(k);
        return k;
    });

    public static string NewToken(string prefix) => prefix + Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    public static string NewId(string prefix) => prefix + "_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();

    public Account AccountFor(string email) => Do(() =>
    {
        var found = Accounts.Values.FirstOrDefault(a => a.Email.Equals(email, StringComparison.OrdinalIgnoreCase));
        if (found != null) return found;
        var a = new Account { Id = NewId("ba"), Email = email, CreatedAt = DateTimeOffset.UtcNow };
        Accounts[a.Id] = a;
        return a;
    });

    public Session NewSession(string accountId) => Do(() =>
    {
        var s = new Session { AccountId = accountId, Access = NewToken("bas_"), Refresh = NewToken("rt_"), AccessExpires = DateTimeOffset.UtcNow.AddHours(1) };
        Sessions.Add(s);
        return s;
    });

    /// <summary>The signed-in account behind the request's bearer (or X-Lanvabex-App-Session), or null.</summary>
    public Account? Caller(HttpRequest r)
    {
        var h = r.Headers.Authorization.ToString();
        var token = h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? h[7..].Trim() : r.Headers["X-Lanvabex-App-Session"].ToString().Trim();
        if (token.Length == 0) return null;
        lock (this)
        {
            var s = Sessions.FirstOrDefault(x => x.Access == token && !x.Revoked && x.AccessExpires > DateTimeOffset.UtcNow);
            return s != null && Accounts.TryGetValue(s.AccountId, out var a) ? a : null;
        }
    }

    public bool Paid(Account a, string? app) => app != null && a.PaidApps.Contains(app.ToLowerInvariant());

    public Trial? TrialOf(Account a, string? app) => app != null && a.Trials.TryGetValue(app.ToLowerInvariant(), out var t) ? t : null;

    /// <summary>Paid, or in an active trial or onboarding pass that a test call set: what the Pro-only services let in.</summary>
    public bool Usable(Account a, string app) => Paid(a, app) || TrialOf(a, app) is { Active: true }
        || (a.Passes.TryGetValue(app.ToLowerInvariant(), out var until) && DateTimeOffset.UtcNow < until);

    /// <summary>The <c>trial</c> object as TaldaTo reads it, or null when no test call set one.</summary>
    public object? TrialJson(Account a, string? app) => TrialOf(a, app) is { } t
        ? new { active = t.Active, kind = t.Kind, started_at = t.StartedAt, expires_at = t.ExpiresAt, extension_available = t.ExtensionAvailable } : null;

    public static object Entitlements(Account a, string? app) => a.PaidApps.Where(p => app == null || p == app.ToLowerInvariant())
        .Select(p => new { lookup_key = p + "_pro", app = p, store = "paddle", active = true, product_id = p + "_pro", granted_at = a.CreatedAt, expires_at = (DateTimeOffset?)null }).ToList();

    public static IResult Error(int status, string error, string? message = null) => Results.Json(new { error, message = message ?? error }, statusCode: status);

    /// <summary>Reads a JSON object or a form body as one object; an empty or unreadable body reads as {}.</summary>
    public static async Task<JsonObject> Body(HttpRequest r)
    {
        var o = new JsonObject();
        if (r.ContentType?.StartsWith("multipart/", StringComparison.OrdinalIgnoreCase) == true)
        {
            foreach (var (k, v) in await r.ReadFormAsync()) o[k] = v.ToString();
            return o;
        }
        var text = (await new StreamReader(r.Body).ReadToEndAsync()).Trim();
        if (!text.StartsWith('{'))
        {
            foreach (var (k, v) in Microsoft.AspNetCore.WebUtilities.QueryHelpers.ParseQuery(text)) o[k] = v.ToString();
            return o;
        }
        try { return JsonNode.Parse(text) as JsonObject ?? o; }
        catch (JsonException) { return o; }
    }

    public static string? Str(JsonObject o, string key) => o[key] is JsonValue v && v.TryGetValue(out string? s) ? s : o[key]?.ToJsonString();
}
