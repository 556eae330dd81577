/*
 * Builds the journal page controls: an editor for one day's mood, note, stickers, category and
 * event; a locked card with unlock and erase actions; and a modal dialog that sets, changes,
 * removes or re-engages the journal passphrase. Every save or lock request's result is passed to
 * window.AfterAsync. Local variables captured by click handlers hold the chosen mood and the
 * dialog action until save or close.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using ZaldaDex.Core;
using ZaldaDex.Habits.Data;
using System.Text.Json.Nodes;

namespace ZaldaDex.Habits.Pages;

public static class JournalParts
{
    /// <summary>
    /// With compact set, stickers, category and event are hidden, and saving resends the values
    /// already stored on page, so a quick edit does not clear them; with pickDay set, the saved day
    /// comes from the date picker.
    /// </summary>
    public static StackPanel Editor(MainWindow window, HabitsState s, string day, Entry? page, bool compact, bool pickDay, Action? onSaved)
    {
        // Null means no mood chosen; values run 1 to 5, matching the buttons below.
        int? mood = page?.Mood;
        var moodBar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        var moods = new List<ToggleButton>();
        for (int i = 1; i <= 5; i++)
        {
            int value = i;
            // MoodEmoji is read at i - 1, so it needs at least five entries.
            var b = new ToggleButton { Content = Model.MoodEmoji[i - 1], FontSize = 18, IsChecked = mood == i };
            ToolTip.SetTip(b, L10n.L($"mood_{i}"));
            b.Click += (_, _) =>
            {
                // Clicking the selected mood again clears it: with mood 3, clicking 3 gives null
                // and leaves every button unchecked.
                mood = mood == value ? null : value;
                // A ToggleButton flips its own state on click, so all buttons are reset and the
                // clicked one set from mood, keeping at most one checked.
                foreach (var other in moods) other.IsChecked = false;
                b.IsChecked = mood == value;
            };
            moods.Add(b);
            moodBar.Children.Add(b);
        }

        // DisplayDateEnd stops the calendar displaying dates after today.
        var date = new CalendarDatePicker
        {
            SelectedDate = Model.DateOf(day).ToDateTime(TimeOnly.MinValue),
            DisplayDateEnd = Model.DateOf(s.Today).ToDateTime(TimeOnly.MinValue),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        var note = new TextBox { Watermark = L10n.L("note_hint"), AcceptsReturn = true, TextWrapping = Avalonia.Media.TextWrapping.Wrap, MinHeight = 90, MaxLength = 2000, Text = page?.Note ?? "" };
        var stickers = new TextBox { Text = string.Join(" ", page?.Stickers ?? []) };
        var category = new AutoCompleteBox { Text = page?.Category ?? "", ItemsSource = s.Categories, FilterMode = AutoCompleteFilterMode.Contains, MinimumPrefixLength = 0 };
        var ev = new TextBox { MaxLength = 80, Text = page?.Event ?? "" };
        var stack = Ui.Stack(10);
        if (pickDay)
        {
            stack.Children.Add(Ui.Body(L10n.L("page_day")));
            stack.Children.Add(date);
        }
        else if (!compact)
        {
            stack.Children.Add(Ui.Strong(Ui.Day(day)));
        }
        stack.Children.Add(Ui.Body(L10n.L("mood")));
        stack.Children.Add(moodBar);
        stack.Children.Add(note);
        if (!compact)
        {
            stack.Children.Add(Ui.Body(L10n.L("stickers")));
            stack.Children.Add(stickers);
            stack.Children.Add(Ui.Body(L10n.L("category")));
            stack.Children.Add(category);
            stack.Children.Add(Ui.Body(L10n.L("event")));
            stack.Children.Add(ev);
        }
        stack.Children.Add(Ui.Accent(L10n.L("save"), async (_, _) =>
        {
            // A cleared picker falls back to the day passed in.
            string target = pickDay && date.SelectedDate is { } picked ? Model.DayOf(DateOnly.FromDateTime(picked)) : day;
            JsonObject body = compact
                ? Model.PageBody(target, mood, note.Text ?? "", page?.Stickers ?? [], page?.Category ?? "", page?.Event ?? "")
                : Model.PageBody(target, mood, note.Text ?? "", Model.ParseStickers(stickers.Text ?? ""), category.Text ?? "", ev.Text ?? "");
            // onSaved runs only when AfterAsync reports true for the save response.
            if (await window.AfterAsync(await App.Api.SavePageAsync(body), ""))
            {
                onSaved?.Invoke();
            }
        }));
        return stack;
    }

    public static Control Locked(MainWindow window)
    {
        var phrase = new TextBox { Watermark = L10n.L("phrase"), PasswordChar = '•', MinWidth = 280 };
        var unlock = Ui.Accent(L10n.L("unlock"), async (_, _) =>
        {
            // An empty phrase sends no request.
            if ((phrase.Text ?? "").Length > 0)
            {
                await window.AfterAsync(await App.Api.LockAsync("unlock", phrase: phrase.Text!), null);
            }
        });
        var erase = Ui.Plain(L10n.L("lock_forgot"), async (_, _) =>
        {
            var confirm = new TextBox { Watermark = "ERASE" };
            // Erase is sent only if the dialog is confirmed and the box holds exactly "ERASE",
            // matched case-sensitively.
            if (await Dialogs.ShowAsync(window, L10n.L("lock_forgot"), Ui.Stack(8,
                    Ui.Body(L10n.L("lock_erase_body"), false), confirm), L10n.L("lock_erase"), L10n.L("cancel")) && confirm.Text == "ERASE")
            {
                await window.AfterAsync(await App.Api.LockAsync("erase", confirm: "ERASE"), "");
            }
        });
        return Ui.Card(Ui.Stack(8,
            Ui.Strong("🔒 " + L10n.L("locked_title")),
            Ui.Body(L10n.L("locked_body")),
            phrase,
            Ui.Row(8, unlock, erase)));
    }

    /// <summary>Bottom-panel style dialog (fields on top, actions beneath), centered in the parent window.</summary>
    public static async Task LockAsync(MainWindow window, string lockState)
    {
        // Any state other than "none" counts as encrypted and adds lock-now, the current phrase
        // field and remove.
        bool encrypted = lockState != "none";
        var phrase = new TextBox { Watermark = L10n.L("phrase"), PasswordChar = '•' };
        var newPhrase = new TextBox { Watermark = L10n.L("new_phrase"), PasswordChar = '•' };
        // Stays empty when Cancel is pressed or the window is closed, so no request is sent.
        string action = "";
        // Declared before the window exists so the lock-now and remove handlers can capture it; it
        // is assigned before the dialog is shown.
        Window? dialogWindow = null;
        var top = Ui.Stack(10);
        top.Children.Add(Ui.Body(encrypted ? L10n.L("lock_open") : L10n.L("lock_none")));
        if (encrypted)
        {
            top.Children.Add(Ui.Plain(L10n.L("lock_now"), (_, _) => { action = "lock"; dialogWindow?.Close(); }));
            top.Children.Add(phrase);
        }
        top.Children.Add(newPhrase);
        if (encrypted)
        {
            top.Children.Add(Ui.Plain(L10n.L("lock_remove"), (_, _) => { action = "remove"; dialogWindow?.Close(); }));
        }
        var dialog = new Window { Title = L10n.L("lock_title"), Width = 460, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        dialogWindow = dialog;
        var set = new Button { Content = encrypted ? L10n.L("lock_change") : L10n.L("lock_set") };
        set.Classes.Add("accent");
        set.Click += (_, _) => { action = "set"; dialog.Close(); };
        var cancel = new Button { Content = L10n.L("cancel") };
        cancel.Click += (_, _) => dialog.Close();
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Avalonia.Thickness(0, 16, 0, 0),
            Children = { set, cancel },
        };
        // The buttons are added first and docked to the bottom, so the fields added last fill the
        // remaining space above them.
        var panel = new DockPanel { Margin = new Avalonia.Thickness(24) };
        panel.Children.Add(buttons);
        DockPanel.SetDock(buttons, Dock.Bottom);
        panel.Children.Add(top);
        dialog.Content = panel;
        await dialog.ShowDialog(window);
        // A new phrase shorter than eight characters after trimming makes "set" return without a
        // request: "  abc1234 " trims to seven characters and is dropped.
        if (action == "set" && (newPhrase.Text ?? "").Trim().Length < 8)
        {
            return;
        }
        if (action != "")
        {
            // Both phrase fields go with every action, as empty strings when blank.
            await window.AfterAsync(await App.Api.LockAsync(action, phrase.Text ?? "", newPhrase.Text ?? ""), "");
        }
    }
}
