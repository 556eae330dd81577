/*
 * Builds two pages for the habits area in code: a habit list with a twelve-week tick calendar and
 * an add, edit or archive dialog, and a journal list that loads its entries in batches. Each page
 * keeps its own list panel and rebuilds it from scratch in Fill whenever the search text or its
 * data changes. Changes go through App.Api, and each result is handed to window.AfterAsync. The
 * habit dialog and the journal editor are separate Windows shown modally over the main window.
 */
namespace ZaldaDex.Habits.Pages;

using ZaldaDex.Core;
using Avalonia;
using Avalonia.Input;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Data;

public sealed class HabitsPage : UserControl
{
    private readonly MainWindow window;
    private readonly HabitsState s;
    private readonly StackPanel list = new() { Spacing = 10 };
    private readonly TextBox search = new() { Watermark = L10n.L("search_habits") };

    public HabitsPage(MainWindow window, HabitsState s)
    {
        this.window = window;
        this.s = s;
        // The search box is shown only when there are more than five habits; this is decided once,
        // when the page is built.
        search.IsVisible = s.Habits.Count > 5;
        search.TextChanged += (_, _) => Fill();
        Content = Ui.Page(Ui.Stack(12,
            Ui.Title(L10n.L("tab_habits")),
            Ui.Accent(L10n.L("add_habit"), async (_, _) => await FormAsync(null)),
            search, list));
        Fill();
    }

    /// <summary>
    /// Rebuilds every habit card from s.Habits, keeping those whose Title contains the trimmed
    /// query, ignoring case. The "no habits" message depends on the total count, so a query that
    /// matches nothing leaves the list blank rather than showing it.
    /// </summary>
    private void Fill()
    {
        list.Children.Clear();
        if (s.Habits.Count == 0) list.Children.Add(Ui.Body(L10n.L("no_habits")));
        var q = (search.Text ?? "").Trim();
        var today = Model.DateOf(s.Today);
        var filled = new SolidColorBrush(Color.Parse("#E4572E"));
        var empty = new SolidColorBrush(Color.FromArgb(64, 128, 128, 128));
        foreach (var h in s.Habits.Where(h =>
            q.Length == 0 || h.Title.Contains(q, StringComparison.CurrentCultureIgnoreCase)))
        {
            // Null entries are dropped by the join below, so a daily habit with streak 0 and no
            // Best shows only the "every day" text. The pattern Best is > 0 is false when Best is
            // null.
            var parts = new[]
            {
                h.Daily ? L10n.L("every_day") : L10n.L("per_week", h.PerWeek),
                h.Streak > 0 ? HabitText.Streak(h) : null,
                h.Best is > 0 ? L10n.P("best_streak", h.Best.Value, h.Best.Value) : null,
            };
            var stats = string.Join(" · ", parts.Where(x => x != null));

            var calendar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3 };
            // Each week from CalendarWeeks becomes one vertical column, so the calendar runs week
            // by week from left to right.
            foreach (var week in Model.CalendarWeeks(today, 12))
            {
                var column = new StackPanel { Spacing = 3 };
                foreach (var d in week)
                {
                    var done = h.Days.Contains(Model.DayOf(d));
                    var cell = new Border
                    {
                        Width = 18,
                        Height = 18,
                        CornerRadius = new CornerRadius(4),
                        Background = d > today ? Brushes.Transparent : done ? filled : empty,
                        BorderBrush = Brushes.Gray,
                        BorderThickness = new Thickness(d == today ? 2 : 0),
                    };
                    // Only days that CanTick accepts get a hand cursor and a click handler. The
                    // click sends !done as it was when the card was built, so it flips that day's
                    // state.
                    if (Model.CanTick(d, today))
                    {
                        // The day is worked out outside the handler, so each cell's handler keeps
                        // its own day.
                        var day = Model.DayOf(d);
                        cell.Cursor = new Cursor(StandardCursorType.Hand);
                        cell.PointerPressed += async (_, _) =>
                            await window.AfterAsync(await App.Api.CheckAsync(h.Id, day, !done), null);
                    }

                    column.Children.Add(cell);
                }

                calendar.Children.Add(column);
            }

            var edit = Ui.Plain(L10n.L("edit"), async (_, _) => await FormAsync(h));
            edit.HorizontalAlignment = HorizontalAlignment.Left;
            list.Children.Add(Ui.Card(Ui.Stack(6,
                Ui.Strong(h.Label), Ui.Body(stats), Ui.Body(L10n.L("calendar")),
                calendar, Ui.Body(L10n.L("calendar_hint")), edit), 16));
        }
    }

    /// <summary>
    /// A null habit means create; otherwise the form is filled from h and saving updates that
    /// habit.
    /// </summary>
    private async Task FormAsync(Habit? h)
    {
        var title = new TextBox
            { Watermark = L10n.L("habit_title"), MaxLength = 80, Text = h?.Title ?? "" };
        var emoji = new TextBox
            { Watermark = L10n.L("habit_emoji"), MaxLength = 8, Text = h?.Emoji ?? "" };
        var daily = new RadioButton
            { Content = L10n.L("schedule_daily"), GroupName = "schedule", IsChecked = h == null || h.Daily };
        var weekly = new RadioButton
            { Content = L10n.L("schedule_weekly"), GroupName = "schedule", IsChecked = h != null && !h.Daily };
        // The count per week runs from 1 to 6. New habits and daily habits start at 3.
        var perWeek = new NumericUpDown
        {
            Minimum = 1, Maximum = 6, Increment = 1, FormatString = "0",
            Value = h is { Daily: false } ? h.PerWeek : 3, Width = 140, HorizontalAlignment = HorizontalAlignment.Left,
        };
        var content = Ui.Stack(10,
            Ui.Body(L10n.L("habit_title")), title, Ui.Body(L10n.L("habit_emoji")), emoji,
            Ui.Body(L10n.L("schedule")), daily, weekly, Ui.Body(L10n.L("days_a_week")), perWeek);

        // Both variables are captured by the archive button's handler. dialogWindow is assigned
        // through ShowFormAsync's callback before the dialog is shown, so the button can close the
        // dialog. In that case ShowFormAsync returns false.
        var archive = false;
        Window? dialogWindow = null;
        if (h != null)
        {
            var remove = new Button
            {
                Content = L10n.L("archive"),
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            remove.Click += (_, _) =>
            {
                archive = true;
                dialogWindow?.Close();
            };
            content.Children.Add(remove);
        }

        var ok = await ShowFormAsync(window, h == null ? L10n.L("add_habit") : L10n.L("edit_habit"),
            content,
            L10n.L("save"), L10n.L("cancel"), w => dialogWindow = w);
        // Archiving takes precedence: it asks for confirmation, then returns whether or not it was
        // confirmed, and any other edits in the form are dropped.
        if (archive && h != null)
        {
            if (await Dialogs.ConfirmAsync(window, L10n.L("archive_confirm"), L10n.L("archive")))
                await window.AfterAsync(await App.Api.ArchiveHabitAsync(h.Id), "");
            return;
        }

        // Cancelling, or a title that is blank after trimming, ends the method without any API
        // call.
        if (!ok || (title.Text ?? "").Trim().Length == 0) return;
        // The daily flag is true whenever the weekly option is not checked. A null up-down value
        // falls back to 3.
        var body = Model.HabitBody(title.Text!, emoji.Text ?? "", weekly.IsChecked != true,
            (int)(perWeek.Value ?? 3));
        await window.AfterAsync(h == null
            ? await App.Api.CreateHabitAsync(body)
            : await App.Api.UpdateHabitAsync(h.Id, body), "");
    }

    /// <summary>
    /// Returns true only when the primary button closed the dialog. Cancel, the window's own close,
    /// or a close from outside leaves the result false. got receives the window before it is shown.
    /// </summary>
    private static async Task<bool> ShowFormAsync(Window owner, string title, Control content,
        string primary, string close, Action<Window> got)
    {
        var dialog = new Window { Title = title, Width = 460, SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner };
        got(dialog);
        var result = false;
        var ok = new Button { Content = primary, Classes = { "accent" } };
        ok.Click += (_, _) =>
        {
            result = true;
            dialog.Close();
        };
        var cancel = new Button { Content = close };
        cancel.Click += (_, _) => dialog.Close();
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8, Margin = new Thickness(0, 16, 0, 0), Children = { ok, cancel },
        };
        // The buttons are docked to the bottom and added before content, so the content fills the
        // space left above them.
        DockPanel.SetDock(buttons, Dock.Bottom);
        dialog.Content = new DockPanel
        {
            Margin = new Thickness(24),
            Children =
            {
                buttons,
                content,
            },
        };
        await dialog.ShowDialog(owner);
        return result;
    }
}

public sealed class JournalPage : UserControl
{
    private readonly MainWindow window;
    private readonly HabitsState s;
    private readonly StackPanel list = new() { Spacing = 10 };
    private readonly TextBox search = new() { Watermark = L10n.L("search_pages") };
    /// <summary>
    /// Holds the entries loaded so far, newest batch last. hasOlder reflects only the most recent
    /// load.
    /// </summary>
    private List<Entry> pages = new();
    private bool hasOlder;

    public JournalPage(MainWindow window, HabitsState s)
    {
        this.window = window;
        this.s = s;
        // When locked, only the title and a locked notice are shown. Search, the list and loading
        // are never set up.
        if (s.Lock == "locked")
        {
            // The journal is hidden until the lock is unlocked.
            Content = Ui.Page(Ui.Stack(12,
                Ui.Title(L10n.L("tab_journal")), JournalParts.Locked(window)));
            return;
        }

        search.TextChanged += (_, _) => Fill();
        Content = Ui.Page(Ui.Stack(12,
            Ui.Title(L10n.L("tab_journal")),
            Ui.Row(8,
                Ui.Accent(L10n.L("new_page"), async (_, _) => await WriteAsync(null)),
                Ui.Plain("🔒 " + L10n.L("lock_title"),
                    async (_, _) => await JournalParts.LockAsync(window, s.Lock))),
            search, list));
        // Loading is started without awaiting it, so the list fills in once the first batch
        // arrives.
        _ = LoadAsync();
    }

    /// <summary>
    /// With more set, the Day of the last loaded entry is passed as the cursor and the result is
    /// appended; otherwise the list is replaced. Demo mode parses the demo data and ignores more. A
    /// null result leaves the current list as it is.
    /// </summary>
    private async Task LoadAsync(bool more = false)
    {
        var page = App.Demo
            ? Model.ParsePages(App.DemoPart("pages"))
            : await App.Api.PagesAsync(more ? pages.LastOrDefault()?.Day : null);
        if (page == null) return;
        pages = more ? [.. pages, .. page.Value.Entries] : [.. page.Value.Entries];
        hasOlder = page.Value.HasOlder;
        Fill();
    }

    private void Fill()
    {
        list.Children.Clear();
        if (pages.Count == 0) list.Children.Add(Ui.Body(L10n.L("no_pages")));
        var q = (search.Text ?? "").Trim();
        // Matches the query against Note, Category and Event, ignoring case. A missing Category or
        // Event counts as an empty string.
        foreach (var p in pages.Where(p => q.Length == 0 ||
                        new[] { p.Note, p.Category ?? "", p.Event ?? "" }
                            .Any(x => x.Contains(q, StringComparison.CurrentCultureIgnoreCase))))
        {
            var title = Ui.Strong(Ui.Day(p.Day));
            // Mood is 1-based: a mood of 1 picks MoodEmoji[0]. An entry without a mood shows only
            // its stickers.
            var items = Ui.Line(title, Ui.Body((p.Mood is { } m ? Model.MoodEmoji[m - 1] : "") + " " +
                                               string.Join("", p.Stickers), false));

            var head = Ui.Stack(4, items);
            // Skips null or empty parts, so an entry with only Event "Trip" shows just "Trip".
            var sub = string.Join(" · ", new[] { p.Category, p.Event }.Where(x => !string.IsNullOrEmpty(x)));
            if (sub.Length > 0) head.Children.Add(Ui.Body(sub));
            if (p.Note.Length > 0)
                head.Children.Add(new TextBlock
                    { Text = p.Note, TextWrapping = TextWrapping.Wrap, MaxLines = 4, TextTrimming = TextTrimming.CharacterEllipsis });

            var card = Ui.Card(head, 12);
            card.Cursor = new Cursor(StandardCursorType.Hand);
            card.PointerPressed += async (_, _) => await WriteAsync(p);
            list.Children.Add(card);
        }

        // The button for older pages appears only while no query is entered, and it appends the
        // next batch.
        if (hasOlder && q.Length == 0)
            list.Children.Add(Ui.Plain(L10n.L("older_pages"), async (_, _) => await LoadAsync(more: true)));
    }

    /// <summary>
    /// A null entry means a new page: the editor opens on s.Today with today's entry if one is
    /// already loaded. The close callback reads dialog when it is called, so it sees the window
    /// assigned just below.
    /// </summary>
    private async Task WriteAsync(Entry? page)
    {
        Window? dialog = null;
        var form = JournalParts.Editor(
            window, s, page?.Day ?? s.Today,
            page ?? pages.FirstOrDefault(x => x.Day == s.Today),
            false, page == null, () => dialog?.Close());
        dialog = new Window
        {
            Title = L10n.L("new_page"), Width = 560, Height = 640,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new ScrollViewer { Content = new Border { Padding = new Thickness(24), Child = form } },
        };
        await dialog.ShowDialog(window);
    }
}
