/*
 * Turns the app API's JSON into Habit, Entry and HabitsState records and builds the request bodies
 * sent back, with date helpers for the calendar and the tick window. Both parsers reject documents
 * whose format is not AppFormat. The Int and Str helpers turn missing or mistyped fields into
 * defaults instead of throwing.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace ZaldaDex.Habits.Data;

/// Decodes the handler's `state()` documents into records.
public static class Model
{
    public const int AppFormat = 1;
    public const int BackDays = 7;

    /// <summary>
    /// Numbers are read as double and truncated, so 3.9 becomes 3; strings or absent nodes give the
    /// fallback.
    /// </summary>
    static int Int(JsonNode? n, int fallback = 0) => n is JsonValue v && v.TryGetValue<double>(out var d) ? (int)d : fallback;
    static int? IntOrNull(JsonNode? n) => n is JsonValue v && v.TryGetValue<double>(out var d) ? (int)d : null;
    static string Str(JsonNode? n, string fallback = "") => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : fallback;
    static string? StrOrNull(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
    /// <summary>
    /// Non-string and empty items are dropped.
    /// </summary>
    static IEnumerable<string> Strings(JsonNode? n) => n is JsonArray a
        ? a.Select(x => Str(x, "")).Where(s => s.Length > 0) : [];

    public static Entry ParsePage(JsonNode j) => new(
        Str(j["day"], ""),
        IntOrNull(j["mood"]),
        Str(j["note"], ""),
        [.. Strings(j["stickers"])],
        StrOrNull(j["category"]),
        StrOrNull(j["event"]));

    /// `json` is the object `state()` returns.
    public static HabitsState? ParseState(JsonNode? json)
    {
        if (json is null || Int(json["format"]) != AppFormat) return null;
        var journal = json["journal"];
        var today = Str(json["today"], "");
        // A missing habits array gives an empty list, and non-object items are skipped; an absent
        // schedule defaults to daily and an absent perWeek to 7.
        var habits = (json["habits"] as JsonArray ?? []).OfType<JsonObject>()
            .Select(h => new Habit(Int(h["id"]), Str(h["title"], ""), StrOrNull(h["emoji"]),
                                   Str(h["schedule"], "daily"), Int(h["perWeek"], 7), Strings(h["days"]).ToHashSet(),
                                   Int(h["streak"]), IntOrNull(h["best"]), Int(h["thisWeek"])))
            .ToList();
        // When journal is absent, lock reads as none, there is no today page and categories is
        // empty.
        var lockSetting = Str(journal?["lock"], "none");
        var todayPage = journal?["today"] is JsonObject p ? ParsePage(p) : null;
        var categories = Strings(journal?["categories"]).ToList();
        return new HabitsState(today, habits, lockSetting, todayPage, categories);
    }

    /// Returns `null` when the shape is wrong.
    public static (IReadOnlyList<Entry> Entries, bool HasOlder)? ParsePages(JsonNode? json)
    {
        if (json is null || Int(json["format"]) != AppFormat) return null;
        // hasOlder is true only for a literal JSON true.
        var hasOlder = json["hasOlder"] is JsonValue v && v.TryGetValue<bool>(out var b) && b;
        var entries = (json["entries"] as JsonArray ?? []).OfType<JsonObject>()
            .Select(ParsePage).ToList();
        return (entries, hasOlder);
    }

    public static DateOnly DateOf(string day) => DateOnly.ParseExact(day, "yyyy-MM-dd", CultureInfo.InvariantCulture);
    public static string DayOf(DateOnly d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    // Shared lists — building these per call would allocate on every render.
    public static readonly string[] MoodEmoji = ["😞", "🙁", "😐", "🙂", "😄"];

    /// Mon–Sun weeks for the calendar, oldest first. `weeks` ends at the current week.
    public static List<List<DateOnly>> CalendarWeeks(DateOnly today, int weeks = 12)
    {
        // DayOfWeek counts Sunday as 0, so (dow + 6) % 7 is the number of days since Monday: 6 for
        // Sunday, 2 for Wednesday. With the default 12 weeks, reversing the range puts the week
        // starting 77 days before this Monday first and this week last.
        var monday = today.AddDays(-(((int)today.DayOfWeek + 6) % 7));
        return Enumerable.Range(0, weeks).Reverse()
            .Select(w => Enumerable.Range(0, 7).Select(d => monday.AddDays(-7 * w + d)).ToList()).ToList();
    }

    /// <summary>
    /// Inclusive at both ends: today and the seven days before it, eight days in all; future days
    /// never pass.
    /// </summary>
    public static bool CanTick(DateOnly day, DateOnly today) => day <= today && day >= today.AddDays(-BackDays);

    /// Up to four graphemes, one entry each: spaces stripped, grapheme
    /// clusters instead of scalars (a flag or a skin-toned emoji is one cluster),
    /// and letters/digits dropped.
    public static List<string> ParseStickers(string text)
    {
        var stripped = text.Replace(" ", "");
        var enumerator = StringInfo.GetTextElementEnumerator(stripped);
        var raw = new List<string>();
        // Scanning stops once four clusters are kept; a cluster holding any letter or digit is
        // skipped, not counted, so "a😀b" yields only the emoji.
        while (enumerator.MoveNext() && raw.Count < 4)
        {
            var s = (string)enumerator.Current;
            if (!s.Any(char.IsLetterOrDigit)) raw.Add(s);
        }
        return raw;
    }

    /// <summary>
    /// Daily habits always send 7; weekly ones are clamped, so 0 becomes 1 and 9 becomes 7.
    /// </summary>
    public static JsonObject HabitBody(string title, string emoji, bool daily, int perWeek) => new()
    {
        ["title"] = title.Trim(), ["emoji"] = emoji.Trim(),
        ["schedule"] = daily ? "daily" : "weekly", ["perWeek"] = daily ? 7 : Math.Clamp(perWeek, 1, 7),
    };

    /// The whole body of `checkin`. `mood` null removes the recorded mood.
    public static JsonObject PageBody(
        string day, int? mood, string note, IEnumerable<string> stickers, string category, string ev) => new()
    {
        ["day"] = day, ["mood"] = mood,
        ["note"] = note.Trim(),
        ["stickers"] = new JsonArray([.. stickers.Select(s => (JsonNode?)s)]),
        ["category"] = category.Trim(),
        ["event"] = ev.Trim(),
    };
}
