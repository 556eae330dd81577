// A stand-in for the app's journal API: pages, the passphrase lock and unlock tokens, in memory
// for each account of the stand-in. Not the real service.
using System.Text.Json.Nodes;
using static Stub.AppApi;

namespace Stub;

public sealed partial class Person
{
    public SortedDictionary<string, JsonObject> Pages { get; } = new(StringComparer.Ordinal);
    public string? Phrase { get; set; }
    /// Unlock tokens and when each stops working.
    public Dictionary<string, DateTime> Unlocks { get; } = new();
}

public static class Journal
{
    public const int PageSize = 10;
    public const int UnlockHours = 8;

    public record PageBody(string? Day, int? Mood, string? Note, string[]? Stickers, string? Category, string? Event);
    public record LockBody(string? Action, string? Phrase, string? NewPhrase, string? Confirm);

    static bool Locked(Person who, HttpContext context) =>
        who.Phrase is not null && !(who.Unlocks.TryGetValue(context.Request.Headers["X-Journal-Unlock"].ToString(), out var until)
            && until > DateTime.UtcNow);

    /// The journal part of the state document.
    public static JsonObject State(Person who, HttpContext context)
    {
        if (Locked(who, context)) return new JsonObject { ["lock"] = "locked" };
        var today = DayOf(Today);
        return new JsonObject
        {
            ["lock"] = who.Phrase is null ? "none" : "open",
            ["today"] = who.Pages.TryGetValue(today, out var page) ? page.DeepClone() : null,
            ["categories"] = new JsonArray([.. who.Pages.Values.Select(p => p["category"]?.GetValue<string>())
                .Where(c => !string.IsNullOrEmpty(c)).Distinct().Order().Select(c => (JsonNode)c!)]),
        };
    }

    public static void Map(RouteGroupBuilder api, People people)
    {
        api.MapPut("/journal", (PageBody body, HttpContext context) =>
        {
            var who = people.ByToken(context)!;
            if (Locked(who, context)) return Error("The journal is locked.", 403);
            if (ParseDay(body.Day) is not { } day) return Error("That is not a day.");
            if (day > Today) return Error("A page can't be written for a day that hasn't come yet.");
            if (body.Mood is < 1 or > 5) return Error("A mood goes from 1 to 5.");
            who.Pages[body.Day!] = new JsonObject
            {
                ["day"] = body.Day, ["mood"] = body.Mood, ["note"] = body.Note ?? "",
                ["stickers"] = new JsonArray([.. (body.Stickers ?? []).Take(4).Select(s => (JsonNode)s)]),
                ["category"] = body.Category ?? "", ["event"] = body.Event ?? "",
            };
            return Results.Json(new { day = body.Day });
        });

        api.MapGet("/app/journal", (string? before, HttpContext context) =>
        {
            var who = people.ByToken(context)!;
            if (Locked(who, context)) return Error("The journal is locked.", 403);
            var older = who.Pages.Values.Reverse()
                .Where(p => before is null || string.CompareOrdinal(p["day"]!.GetValue<string>(), before) < 0).ToList();
            return Results.Json(new JsonObject
            {
                ["format"] = 1,
                ["entries"] = new JsonArray([.. older.Take(PageSize).Select(p => p.DeepClone())]),
                ["hasOlder"] = older.Count > PageSize,
            });
        });

        api.MapPost("/journal/lock", (LockBody body, HttpContext context) =>
        {
            var who = people.ByToken(context)!;
            switch (body.Action)
            {
                case "set" or "unlock" when who.Phrase is not null && body.Phrase != who.Phrase:
                case "remove" when body.Phrase != who.Phrase:
                    return Error("That passphrase is not right.", 403);
                case "set" when (body.NewPhrase ?? "").Trim().Length < 8:
                    return Error("A passphrase needs at least 8 characters.");
                case "set":
                    who.Phrase = body.NewPhrase;
                    who.Unlocks.Clear();
                    return Unlock(who);
                case "unlock" when who.Phrase is null:
                    return Error("The journal has no passphrase.");
                case "unlock":
                    return Unlock(who);
                case "lock":
                    who.Unlocks.Clear();
                    return Results.Json(new { ok = true });
                case "remove":
                    who.Phrase = null;
                    who.Unlocks.Clear();
                    return Results.Json(new { ok = true });
                case "erase" when body.Confirm == "ERASE":
                    who.Pages.Clear();
                    who.Phrase = null;
                    who.Unlocks.Clear();
                    return Results.Json(new { ok = true });
                default:
                    return Error("That can't be done.");
            }
        });
    }

    static IResult Unlock(Person who)
    {
        var token = People.NewSecret();
        who.Unlocks[token] = DateTime.UtcNow.AddHours(UnlockHours);
        return Results.Json(new { token, hours = UnlockHours });
    }
}
