/*
 * Streak caption: with no streak, the habit's target; otherwise a pluralized count of days or
 * weeks.
 */
using ZaldaDex.Core;
using ZaldaDex.Habits.Data;

namespace ZaldaDex.Habits.Pages;

public static class HabitText
{
    public static string Streak(Habit h) => h.Streak == 0
        ? (h.Daily ? L10n.L("every_day") : L10n.L("per_week", h.PerWeek))
        : (h.Daily ? L10n.P("streak_days", h.Streak, h.Streak) : L10n.P("streak_weeks", h.Streak, h.Streak));
}
