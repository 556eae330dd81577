/*
 * Checks Model's helpers, which need no window or network. ParseState turns the server's state
 * JSON into records, CalendarWeeks lays out the grid of weeks up to today, CanTick bounds which
 * days may be ticked, and HabitBody builds the JSON sent when a habit is saved.
 */
using System.Text.Json.Nodes;
using Xunit;
using ZaldaDex.Habits.Data;

namespace ZaldaDex.Habits.Tests;

public class ModelTests
{
    [Fact]
    public void ParseStateReadsAStateDocumentAndRefusesOtherFormats()
    {
        // The document mixes in entries that should be skipped: an empty string and a number among
        // the days, a plain string among the habits, and an empty category.
        var json = JsonNode.Parse("""
            {"format": 1, "today": "2026-12-14",
             "habits": [{"id": 3, "title": "Read", "emoji": "📚", "schedule": "weekly", "perWeek": 3,
                         "days": ["2026-12-14", "", 5], "streak": 2, "best": 4, "thisWeek": 1},
                        {"id": 4, "title": "Walk"}, "not a habit"],
             "journal": {"lock": "locked", "categories": ["work", ""]}}
            """);
        var state = Model.ParseState(json)!;
        Assert.Equal("2026-12-14", state.Today);
        // The plain string in the habits array is skipped, so only the two objects remain.
        Assert.Equal(2, state.Habits.Count);
        var read = state.Habits[0];
        // Label is the emoji, a space, then the title. Daily is false because the schedule is
        // weekly.
        Assert.Equal((3, "📚 Read", false, 3, 2, 4, 1), (read.Id, read.Label, read.Daily, read.PerWeek, read.Streak, read.Best, read.ThisWeek));
        Assert.Equal(["2026-12-14"], read.Days);
        var walk = state.Habits[1];
        // A habit with only an id and a title reads as daily, seven days a week, with no best
        // streak.
        Assert.Equal(("daily", 7, (int?)null), (walk.Schedule, walk.PerWeek, walk.Best));
        Assert.Equal(("locked", (Entry?)null), (state.Lock, state.TodayPage));
        Assert.Equal(["work"], state.Categories);

        // With no journal object the lock reads as "none".
        Assert.Equal("none", Model.ParseState(JsonNode.Parse("""{"format": 1, "today": "2026-12-14"}"""))!.Lock);
        // Any format other than 1 gives null rather than a partly read state.
        Assert.Null(Model.ParseState(JsonNode.Parse("""{"format": 2, "today": "2026-12-14"}""")));
        Assert.Null(Model.ParseState(null));
    }

    [Theory]
    [InlineData("2026-12-14", "2026-09-28")] // a Monday
    [InlineData("2026-12-20", "2026-09-28")] // the Sunday of the same week
    public void CalendarWeeksRunMondayToSundayAndEndWithTodaysWeek(string today, string firstMonday)
    {
        var weeks = Model.CalendarWeeks(Model.DateOf(today));
        // Twelve weeks of seven days make the 84 distinct dates checked below. A Monday and the
        // Sunday after it give the same first Monday, so the grid follows today's week, not today
        // itself.
        Assert.Equal(12, weeks.Count);
        Assert.All(weeks, w => Assert.Equal(DayOfWeek.Monday, w[0].DayOfWeek));
        Assert.All(weeks, w => Assert.Equal(DayOfWeek.Sunday, w[6].DayOfWeek));
        Assert.Equal(Model.DateOf(firstMonday), weeks[0][0]);
        Assert.Contains(Model.DateOf(today), weeks[^1]);
        Assert.Equal(84, weeks.SelectMany(w => w).Distinct().Count());
    }

    [Fact]
    public void CanTickTodayAndTheSevenDaysBeforeOnly()
    {
        var today = Model.DateOf("2026-12-14");
        Assert.True(Model.CanTick(today, today));
        // Seven days back is the oldest day that may be ticked; eight back and any day after today
        // may not.
        Assert.True(Model.CanTick(today.AddDays(-7), today));
        Assert.False(Model.CanTick(today.AddDays(-8), today));
        Assert.False(Model.CanTick(today.AddDays(1), today));
    }

    [Fact]
    public void HabitBodyKeepsDaysAWeekForWeeklyHabitsOnly()
    {
        // Title and emoji are trimmed. A daily habit gets 7 days a week whatever count is passed,
        // here 3.
        var daily = Model.HabitBody("  Read ", " 📚 ", true, 3);
        Assert.Equal(("Read", "📚", "daily", 7),
            (daily["title"]!.GetValue<string>(), daily["emoji"]!.GetValue<string>(),
             daily["schedule"]!.GetValue<string>(), daily["perWeek"]!.GetValue<int>()));
        Assert.Equal("weekly", Model.HabitBody("Run", "", false, 3)["schedule"]!.GetValue<string>());
        Assert.Equal(3, Model.HabitBody("Run", "", false, 3)["perWeek"]!.GetValue<int>());
        // For weekly habits the count is held between 1 and 7: 0 becomes 1 and 9 becomes 7.
        Assert.Equal(1, Model.HabitBody("Run", "", false, 0)["perWeek"]!.GetValue<int>());
        Assert.Equal(7, Model.HabitBody("Run", "", false, 9)["perWeek"]!.GetValue<int>());
    }
}
