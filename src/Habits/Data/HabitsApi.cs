/*
 * Wraps the habits and journal endpoints: every request goes through account.AppApiAsync with the
 * headers from Unlock, so a remembered unlock token goes out with reads and writes alike. Reads
 * hand the JSON to Model, and writes reduce the reply to a Result. LockAsync alone stores the
 * token and its expiry in settings, and Unlock reads them on later calls.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json.Nodes;
using ZaldaDex.Core;

namespace ZaldaDex.Habits.Data;

public sealed class HabitsApi
{
    private readonly Account account;
    private readonly Settings settings;

    public HabitsApi(Account account, Settings settings)
    {
        this.account = account;
        this.settings = settings;
    }

    /// <summary>
    /// Rebuilt on each access: the token is sent only while the current Unix time is below
    /// unlockUntil, so a missing or unparsable expiry reads as 0 and sends nothing.
    /// </summary>
    private Dictionary<string, string> Unlock
    {
        get
        {
            var t = settings.Get("unlock");
            var until = double.TryParse(settings.Get("unlockUntil"), NumberStyles.Float,
                CultureInfo.InvariantCulture, out var u) ? u : 0d;
            return t is not null && DateTimeOffset.UtcNow.ToUnixTimeSeconds() < until
                ? new Dictionary<string, string> { ["X-Journal-Unlock"] = t }
                : new Dictionary<string, string>();
        }
    }

    // Every write reports how it went, with the server's error when it refused.
    public sealed record Result(bool Ok, int Status, string? Error);

    private async Task<Result> WriteAsync(HttpMethod method, string path, JsonObject? body = null)
    {
        var (status, json) = await account.AppApiAsync(method, path, body, Unlock);
        // Only 2xx is success; error text is kept just for failures and only when it is non-empty,
        // so Error can be null while Ok is false.
        var ok = status >= 200 && status < 300;
        string? error = null;
        if (!ok && json?["error"] is JsonValue v && v.TryGetValue<string>(out var t) && t.Length > 0)
            error = t;
        return new Result(ok, status, error);
    }

    public async Task<(HabitsState? State, string? Locked)> LoadAsync()
    {
        var (status, json) = await account.AppApiAsync(HttpMethod.Get, "/app/state", null, Unlock);
        string? locked = null;
        // Locked is set only on 403, as the empty string when no error text comes back; the state
        // is parsed either way.
        if (status == 403)
            locked = json?["error"] is JsonValue v && v.TryGetValue<string>(out var t) ? t : "";
        return (Model.ParseState(json), locked);
    }

    public async Task<(IReadOnlyList<Entry> Entries, bool HasOlder)?> PagesAsync(string? before = null)
    {
        // The status is ignored here; a failed read shows up as null from ParsePages.
        var (_, json) = await account.AppApiAsync(HttpMethod.Get,
            "/app/journal" + (before is null ? "" : "?before=" + before), null, Unlock);
        return Model.ParsePages(json);
    }

    public Task<Result> CreateHabitAsync(JsonObject body) => WriteAsync(HttpMethod.Post, "/habits", body);
    public Task<Result> UpdateHabitAsync(int id, JsonObject body) => WriteAsync(HttpMethod.Put, $"/habits/{id}", body);
    public Task<Result> ArchiveHabitAsync(int id) => WriteAsync(HttpMethod.Delete, $"/habits/{id}");

    public Task<Result> CheckAsync(int id, string day, bool done) => WriteAsync(HttpMethod.Post, $"/habits/{id}/check",
        new JsonObject { ["day"] = day, ["done"] = done });

    public Task<Result> SavePageAsync(JsonObject body) => WriteAsync(HttpMethod.Put, "/journal", body);

    // Answers unlock / lock / change / reset-wipe. An unlock token is remembered
    // in settings so the diary stays open until shortly before it expires.
    public async Task<Result> LockAsync(string action, string phrase = "", string newPhrase = "", string confirm = "")
    {
        var body = new JsonObject
        {
            ["action"] = action, ["phrase"] = phrase,
            ["newPhrase"] = newPhrase, ["confirm"] = confirm,
        };
        var (status, json) = await account.AppApiAsync(HttpMethod.Post, "/journal/lock", body, Unlock);
        var ok = status >= 200 && status < 300;
        if (ok)
        {
            // "hours" is how long the server grants; remember it as the
            // moment it stops working.
            if (json?["token"] is JsonValue tv && tv.TryGetValue<string>(out var token) && token.Length >= 16)
            {
                // Without a numeric hours the grant counts as 2 hours, stored one minute early:
                // now + 7200 - 60 = now + 7140 seconds.
                var hours = json?["hours"] is JsonValue hv && hv.TryGetValue<double>(out var h) ? h : 2;
                settings.Set("unlock", token);
                settings.Set("unlockUntil", (DateTimeOffset.UtcNow.ToUnixTimeSeconds() + hours * 3600 - 60)
                    .ToString(CultureInfo.InvariantCulture));
            }
            else if (action != "unlock")
            {
                // A successful action without a token of at least 16 characters drops the stored
                // one, except unlock, which keeps any earlier token.
                settings.Set("unlock", null);
            }
        }
        string? error = null;
        if (!ok && json?["error"] is JsonValue v && v.TryGetValue<string>(out var t) && t.Length > 0)
            error = t;
        return new Result(ok, status, error);
    }
}
