using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using Xunit;
using ZaldaDex.Habits.Data;
using static ZaldaDex.Habits.Tests.TestApp;

namespace ZaldaDex.Habits.Tests;

public class HabitsTests
{
    /// <summary>
    /// Opens the add dialog, fills it and saves. A number of days switches the habit to weekly
    /// first, and the form's only NumericUpDown holds that number. The helper returns once the
    /// dialog has closed, so the next Click never lands on controls of the old form.
    /// </summary>
    static void AddHabit(MainWindow window, string title, string emoji = "", int? perWeek = null)
    {
        Click(window, "Add a habit");
        var form = Dialog(window);
        Field(form, "Title").Text = title;
        Field(form, "Emoji").Text = emoji;
        if (perWeek is { } n)
        {
            Find<RadioButton>(form, r => r.Content as string == "Some days a week").IsChecked = true;
            Find<NumericUpDown>(form, _ => true).Value = n;
        }
        Click(form, "Save");
        Until(() => window.OwnedWindows.Count == 0);
    }

    [AvaloniaFact]
    public void UnpaidAccountsSeeTheRefusalSubscribeAndRetryOnEveryDataTab()
    {
        // A fresh sign-up has no subscription, so every data tab should show the refusal with
        // Retry.
        var window = SignedOutWindow();
        Click(window, "No account? Sign up");
        Until(() => Shows(window, "no Habits subscription"), 20);
        foreach (var tab in new[] { "Habits", "Journal", "Today" })
        {
            Tab(window, tab);
            Assert.True(Shows(window, "This account has no Habits subscription.") && Shows(window, "Retry"));
        }
        // With the open log cleared, the check below can only pass on what the Subscribe click
        // opens.
        File.Delete(OpenLog);
        Click(window, "Subscribe");
        Until(() => Opened("https://product.example"));
        window.Close();
    }

    [AvaloniaFact]
    public void WithTheServerStoppedRetryLoadsOnceItIsBack()
    {
        var window = PaidWindow();
        // SIGSTOP freezes the server process, so requests hang instead of being refused. The
        // finally block resumes it even when the wait fails, so later tests are not left with a
        // frozen server.
        Process.Start("kill", ["-STOP", StubProcess.Id.ToString()]).WaitForExit();
        try
        {
            // A window opened while the server does not answer has nothing to show.
            window.Close();
            window = new MainWindow();
            window.Show();
            Until(() => Shows(window, "Your data could not be loaded."), 40);
        }
        finally { Process.Start("kill", ["-CONT", StubProcess.Id.ToString()]).WaitForExit(); }
        Click(window, "Retry");
        Until(() => Shows(window, "Today's habits"), 20);
        window.Close();
    }

    static CheckBox Box(Window window, string title) => Find<CheckBox>(window, b => Texts(b).Contains(title));

    [AvaloniaFact]
    public void TodayTicksAndUnticksAHabitAndItsStreakFollows()
    {
        var window = PaidWindow("Habits");
        AddHabit(window, "Read");
        AddHabit(window, "Run", perWeek: 3);
        Tab(window, "Today");
        // Run is weekly at 3, so it reads "0 of 3 this week". Read is daily with no days ticked,
        // so it shows "Every day" and no streak.
        Until(() => Shows(window, "0 of 3 this week") && Shows(window, "Every day"));

        Press(window, Box(window, "Read"));
        Until(() => Shows(window, "1 day in a row") && Shows(window, "Saved."));
        Assert.Contains(window.State!.Today, window.State.Habits.First(h => h.Title == "Read").Days);
        Press(window, Box(window, "Run"));
        Until(() => Shows(window, "1 of 3 this week"));

        Press(window, Box(window, "Read"));
        Until(() => Shows(window, "Every day"));
        Assert.Empty(window.State!.Habits.First(h => h.Title == "Read").Days);
        window.Close();
    }

    [AvaloniaFact]
    public void TheCalendarTicksTheLastSevenDaysOnly()
    {
        var window = PaidWindow("Habits");
        AddHabit(window, "Stretch");
        Until(() => Shows(window, "Stretch"));
        var today = Model.DateOf(window.State!.Today);
        var days = Model.CalendarWeeks(today).SelectMany(w => w).ToList();
        // Calendar cells are the 18 by 18 borders, laid out in the order of CalendarWeeks. A day's
        // index in the flattened weeks therefore picks its cell, which only holds while a single
        // habit's calendar is on screen.
        Border Cell(DateOnly day) => window.GetVisualDescendants().OfType<Border>()
            .Where(b => b.Width == 18 && b.Height == 18).ElementAt(days.IndexOf(day));
        IReadOnlySet<string> Done() => window.State!.Habits.Single().Days;

        // The seventh day back is the oldest one that can still be ticked, and it can be unticked
        // again.
        Press(window, Cell(today.AddDays(-7)));
        Until(() => Done().Contains(Model.DayOf(today.AddDays(-7))));
        Press(window, Cell(today.AddDays(-7)));
        Until(() => Done().Count == 0);
        Press(window, Cell(today.AddDays(-8)));
        // Tomorrow is in the grid only when today is not a Sunday, because the grid ends with the
        // Sunday of today's week.
        if (days.Contains(today.AddDays(1))) Press(window, Cell(today.AddDays(1)));
        // Today is pressed last. Once any day shows as done, the equality below shows that the
        // eighth day back and tomorrow stayed unticked.
        Press(window, Cell(today));
        Until(() => Done().Count > 0);
        Assert.Equal([Model.DayOf(today)], Done());
        window.Close();
    }

    [AvaloniaFact]
    public void HabitsAreAddedEditedAndArchivedAndSearchedPastFive()
    {
        var window = PaidWindow("Habits");
        // A blank title is refused, which is why only Swim counts below.
        AddHabit(window, "   ");
        AddHabit(window, "Swim", "🏊", perWeek: 4);
        Until(() => Shows(window, "🏊 Swim"));
        Assert.Single(window.State!.Habits);
        Assert.True(Shows(window, "4 days a week"));

        Click(window, "Edit");
        var form = Dialog(window);
        Field(form, "Title").Text = "Swim far";
        Click(form, "Save");
        Until(() => Shows(window, "🏊 Swim far"));

        Click(window, "Edit");
        // The first Archive asks for confirmation, and Cancel leaves the habit in place.
        Click(Dialog(window), "Archive");
        Click(Dialog(window), "Cancel");
        Assert.Single(window.State!.Habits);
        Click(window, "Edit");
        Click(Dialog(window), "Archive");
        Click(Dialog(window), "Archive");
        Until(() => window.State!.Habits.Count == 0);

        foreach (var title in new[] { "Walk", "Water", "Yoga", "Tea", "Sleep" }) AddHabit(window, title);
        Until(() => window.State!.Habits.Count == 5 && Shows(window, "Sleep"));
        // The search field stays hidden at five habits and appears at the sixth.
        Assert.False(Field(window, "Search habits").IsVisible);
        AddHabit(window, "Wake early");
        Until(() => Field(window, "Search habits").IsVisible);
        // "wa" matches "Walk", "Water" and "Wake early", so the search ignores case. The results
        // keep the order in which the habits were added.
        Field(window, "Search habits").Text = "wa";
        Until(() => !Shows(window, "Yoga"));
        Assert.Equal(["Walk", "Water", "Wake early"],
            Texts(window).Where(t => new[] { "Walk", "Water", "Yoga", "Tea", "Sleep", "Wake early" }.Contains(t)));
        window.Close();
    }
}
