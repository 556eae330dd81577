// A stand-in for the app's own API (habits and check-ins), in memory, one set of data for each
// account of the stand-in. Not the real service.
using System.Globalization;
using System.Text.Json.Nodes;

namespace Stub;

public sealed class Habit
{
    public int Id { get; set; }
    public string Title { get; set; } = "";
    public string Emoji { get; set; } = "";
    public string Schedule { get; set; } = "daily";
    public int PerWeek { get; set; } = 7;
    public bool Archived { get; set; }
    public SortedSet<DateOnly> Days { get; } = new();
}

public sealed partial class Person
{
    /// Every account starts without a subscription; only the test hook /_test/paid gives one.
    public bool Paid { get; set; }
    public List<Habit> Habits { get; } = new();
}

public static class AppApi
{
    public const int BackDays = 7;
    public const string NoSubscription = "This account has no Habits subscription. Subscribe to use the app.";

    public record HabitBody(string? Title, string? Emoji, string? Schedule, int? PerWeek);
    public record CheckBody(string? Day, bool Done);
    public record PaidBody(string? Email);

    public static DateOnly Today => DateOnly.FromDateTime(DateTime.Now);
    public static string DayOf(DateOnly d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    public static DateOnly? ParseDay(string? day) =>
        DateOnly.TryParseExact(day, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;
    static DateOnly Monday(DateOnly d) => d.AddDays(-(((int)d.DayOfWeek + 6) % 7));
    public static IResult Error(string text, int status = 400) => Results.Json(new { error = text }, statusCode: status);

    /// The app's API group: every call needs a signed-in account with a subscription.
    public static RouteGroupBuilder Group(WebApplication app, People people)
    {
        app.MapPost("/_test/paid", (PaidBody body) =>
        {
            if (people.ByEmail(body.Email) is not { } who) return Results.NotFound();
            who.Paid = true;
            return Results.Json(new { ok = true });
        });
        return app.MapGroup("/api").AddEndpointFilter(async (context, next) =>
            people.ByToken(context.HttpContext) is { Paid: true } ? await next(context) : Error(NoSubscription, 403));
    }

    public static void Map(RouteGroupBuilder api, People people, Func<Person, HttpContext, JsonObject> journal)
    {
        api.MapGet("/app/state", (HttpContext context) =>
        {
            var who = people.ByToken(context)!;
            return Results.Json(new JsonObject
            {
                ["format"] = 1, ["today"] = DayOf(Today),
                ["habits"] = new JsonArray([.. who.Habits.Where(h => !h.Archived).Select(State)]),
                ["journal"] = journal(who, context),
            });
        });

        api.MapPost("/habits", (HabitBody body, HttpContext context) =>
        {
            var who = people.ByToken(context)!;
            var habit = new Habit { Id = who.Habits.Count + 1 };
            if (Apply(habit, body) is { } refused) return refused;
            who.Habits.Add(habit);
            return Results.Json(new { id = habit.Id });
        });

        api.MapPut("/habits/{id:int}", (int id, HabitBody body, HttpContext context) =>
            Find(people, context, id) is { } habit ? Apply(habit, body) ?? Results.Json(new { id }) : Error("No such habit.", 404));

        api.MapDelete("/habits/{id:int}", (int id, HttpContext context) =>
        {
            if (Find(people, context, id) is not { } habit) return Error("No such habit.", 404);
            habit.Archived = true;
            return Results.Json(new { id });
        });

        api.MapPost("/habits/{id:int}/check", (int id, CheckBody body, HttpContext context) =>
        {
            if (Find(people, context, id) is not { } habit) return Error("No such habit.", 404);
            if (ParseDay(body.Day) is not { } day) return Error("That is not a day.");
            if (day > Today) return Error("A day in the future can't be ticked yet.");
            if (day < Today.AddDays(-BackDays)) return Error($"Only the last {BackDays} days can be changed.");
            if (body.Done) habit.Days.Add(day); else habit.Days.Remove(day);
            return Results.Json(new { id });
        });
    }

    static Habit? Find(People people, HttpContext context, int id) =>
        people.ByToken(context)!.Habits.FirstOrDefault(h => h.Id == id && !h.Archived);

    /// Writes the body into the habit, or answers why not.
    static IResult? Apply(Habit habit, HabitBody body)
    {
        if (string.IsNullOrWhiteSpace(body.Title)) return Error("A habit needs a title.");
        habit.Title = body.Title.Trim();
        habit.Emoji = body.Emoji?.Trim() ?? "";
        habit.Schedule = body.Schedule == "weekly" ? "weekly" : "daily";
        habit.PerWeek = habit.Schedule == "daily" ? 7 : Math.Clamp(body.PerWeek ?? 1, 1, 7);
        return null;
    }

    static JsonObject State(Habit h)
    {
        var today = Today;
        var thisWeek = h.Days.Count(d => d >= Monday(today) && d <= today);
        int streak, best;
        if (h.Schedule == "daily")
        {
            // A run ending today, or yesterday while today is still open.
            var d = h.Days.Contains(today) ? today : today.AddDays(-1);
            for (streak = 0; h.Days.Contains(d); d = d.AddDays(-1)) streak++;
            best = Runs(h.Days.ToList(), 1);
        }
        else
        {
            // Weeks (by their Monday) with at least perWeek days done.
            var good = h.Days.GroupBy(Monday).Where(g => g.Count() >= h.PerWeek).Select(g => g.Key).ToHashSet();
            var w = good.Contains(Monday(today)) ? Monday(today) : Monday(today).AddDays(-7);
            for (streak = 0; good.Contains(w); w = w.AddDays(-7)) streak++;
            best = Runs(good.Order().ToList(), 7);
        }
        return new JsonObject
        {
            ["id"] = h.Id, ["title"] = h.Title, ["emoji"] = h.Emoji, ["schedule"] = h.Schedule,
            ["perWeek"] = h.PerWeek, ["days"] = new JsonArray([.. h.Days.Select(d => (JsonNode)DayOf(d))]),
            ["streak"] = streak, ["best"] = best, ["thisWeek"] = thisWeek,
        };
    }

    /// The longest run in a sorted list of dates that follow each other every `step` days.
    static int Runs(List<DateOnly> dates, int step)
    {
        int best = 0, run = 0;
        for (var i = 0; i < dates.Count; i++)
        {
            run = i > 0 && dates[i - 1].AddDays(step) == dates[i] ? run + 1 : 1;
            best = Math.Max(best, run);
        }
        return best;
    }
}
