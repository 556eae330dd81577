/*
 * Builds today's view from a HabitsState snapshot: one checkbox card per habit, then today's
 * journal editor, or a locked notice. Ticking a box sends the new state to the API and passes the
 * result to window.AfterAsync.
 */
using Avalonia.Controls;
using ZaldaDex.Core;
using ZaldaDex.Habits.Data;

namespace ZaldaDex.Habits.Pages;

public sealed class TodayPage : UserControl
{
    public TodayPage(MainWindow window, HabitsState s)
    {
        var page = Ui.Stack(12, Ui.Title(Ui.Day(s.Today)), Ui.Subtitle(L10n.L("today_habits")));
        if (s.Habits.Count == 0) page.Children.Add(Ui.Body(L10n.L("no_habits"), true));
        foreach (var habit in s.Habits)
        {
            var box = new CheckBox
            {
                IsChecked = habit.Days.Contains(s.Today),
                Content = Ui.Stack(2, Ui.Strong(habit.Label), Ui.Body(habit.Daily ? HabitText.Streak(habit) : L10n.L("this_week", habit.ThisWeek, habit.PerWeek), true)),
            };
            box.Click += async (_, _) =>
            {
                // Sends the box's checked state as it is when the click handler runs.
                var r = await App.Api.CheckAsync(habit.Id, s.Today, box.IsChecked == true);
                await window.AfterAsync(r);
            };
            page.Children.Add(Ui.Card(box, 10));
        }
        page.Children.Add(Ui.Subtitle(L10n.L("journal_today")));
        // Only the lock value "locked" replaces the editor.
        page.Children.Add(s.Lock == "locked"
            ? JournalParts.Locked(window)
            : JournalParts.Editor(window, s, s.Today, s.TodayPage, true, false, null));
        Content = Ui.Page(page);
    }
}
