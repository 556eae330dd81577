/*
 * Immutable records that Model fills from the API's JSON: a tracked habit, one journal page, and
 * the loaded state that combines them.
 */
using System.Text.Json.Nodes;

namespace ZaldaDex.Habits.Data;

// One tracked routine.
public sealed record Habit(
    int Id,
    string Title,
    string? Emoji,
    string Schedule,
    int PerWeek,
    IReadOnlySet<string> Days,
    int Streak,
    int? Best,
    int ThisWeek)
{
    public bool Daily => Schedule == "daily";

    /// <summary>
    /// A null or empty emoji is skipped, so the label is then just the title with no leading space.
    /// </summary>
    public string Label => string.Join(" ", new[] { Emoji, Title }.Where(s => !string.IsNullOrEmpty(s)));
}

public sealed record Entry(
    string Day,
    int? Mood,
    string Note,
    IReadOnlyList<string> Stickers,
    string? Category,
    string? Event);

public sealed record HabitsState(
    string Today,
    IReadOnlyList<Habit> Habits,
    string Lock,
    Entry? TodayPage,
    IReadOnlyList<string> Categories);
