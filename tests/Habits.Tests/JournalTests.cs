using System.Globalization;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Xunit;
using ZaldaDex.Habits.Data;
using static ZaldaDex.Habits.Tests.TestApp;

namespace ZaldaDex.Habits.Tests;

public class JournalTests
{
    /// <summary>
    /// Uses the local date, as the server's Today does, so both sides agree on which day is today.
    /// </summary>
    static string Day(int daysBack) => Model.DayOf(DateOnly.FromDateTime(DateTime.Now).AddDays(-daysBack));

    /// <summary>
    /// Writes a page through the API, bypassing the window. The window shows it only after Reload.
    /// </summary>
    static void Save(string day, int? mood, string note, string[] stickers, string category, string ev)
    {
        var saved = App.Api.SavePageAsync(Model.PageBody(day, mood, note, stickers, category, ev));
        Until(() => saved.IsCompleted);
        Assert.True(saved.Result.Ok);
    }

    /// <summary>
    /// An empty phrase or new phrase leaves that field untouched. The helper returns once the
    /// dialog has closed.
    /// </summary>
    static void Lock(MainWindow window, string button, string phrase = "", string newPhrase = "")
    {
        Click(window, "🔒 Journal lock");
        var dialog = Dialog(window);
        if (phrase.Length > 0) Field(dialog, "Passphrase").Text = phrase;
        if (newPhrase.Length > 0) Field(dialog, "New passphrase").Text = newPhrase;
        Click(dialog, button);
        Until(() => window.OwnedWindows.Count == 0);
    }

    [AvaloniaFact]
    public void TodaysShortEditorSavesMoodAndNoteAndKeepsTheRest()
    {
        var window = PaidWindow();
        Save(Day(0), 2, "rain", ["🌧"], "work", "launch");
        Reload(window);
        // The first five toggle buttons in the window are the moods 1 to 5, in order.
        ToggleButton Mood(int i) => window.GetVisualDescendants().OfType<ToggleButton>().ElementAt(i - 1);
        Assert.True(Mood(2).IsChecked);
        Press(window, Mood(4));
        Find<TextBox>(window, b => b.Text == "rain").Text = "sun";
        Click(window, "Save");
        Until(() => window.State!.TodayPage?.Note == "sun");
        // Only the mood and the note were edited. The stickers, category and event of the page
        // saved through the API must survive the save.
        Assert.Equal((4, "🌧", "work", "launch"), (window.State!.TodayPage!.Mood, window.State.TodayPage.Stickers.Single(),
            window.State.TodayPage.Category, window.State.TodayPage.Event));

        // Pressing the checked mood again clears it. The saved page then has no mood, and null is
        // not the 1 to 5 range.
        Press(window, Mood(4));
        Assert.False(Mood(4).IsChecked);
        Click(window, "Save");
        Until(() => window.State!.TodayPage?.Mood is null);
        window.Close();
    }

    [AvaloniaFact]
    public void TheJournalListsPagesNewestFirstSearchesThemAndLoadsOlderOnes()
    {
        var window = PaidWindow("Journal");
        // Day i gets mood i % 5 + 1, so day 1 has mood 2, which MoodEmoji[1] shows. Odd days get
        // "work", so day 1 reads "work · event 1".
        for (var i = 14; i >= 1; i--) Save(Day(i), i % 5 + 1, $"note {i}", ["⭐"], i % 2 == 0 ? "home" : "work", $"event {i}");
        Reload(window);
        Until(() => Shows(window, "Older pages"));
        // Day headings are the texts that parse in the app's date format. The first load holds 10
        // of the 14 pages, starting with the page from one day back.
        var days = Texts(window).Where(t => DateOnly.TryParseExact(t, "d MMM yyyy", Core.L10n.Culture, DateTimeStyles.None, out _)).ToList();
        Assert.Equal(10, days.Count);
        Assert.Equal(Ui.Day(Day(1)), days[0]);
        Assert.True(Shows(window, "work · event 1") && Shows(window, "note 1") && Shows(window, Model.MoodEmoji[1] + " ⭐"));

        // "event 1" also matches "event 10" among the loaded pages, but not "note 2". The Older
        // pages button stays hidden while a search is active.
        Field(window, "Search pages").Text = "event 1";
        Until(() => !Shows(window, "note 2"));
        Assert.False(Shows(window, "Older pages"));
        Field(window, "Search pages").Text = "";
        Until(() => Shows(window, "Older pages"));
        Click(window, "Older pages");
        // Days 11 to 14 arrive in one load, and with nothing older left the button goes away.
        Until(() => Shows(window, "note 14"));
        Assert.False(Shows(window, "Older pages"));
        window.Close();
    }

    /// The field right under its label in the editor.
    static T Below<T>(Window editor, string label) where T : Control
    {
        var text = Find<TextBlock>(editor, t => t.Text == label);
        var panel = (Panel)text.Parent!;
        return (T)panel.Children[panel.Children.IndexOf(text) + 1];
    }

    [AvaloniaFact]
    public void PagesAreOpenedToEditAndNewPagesTakeADayUpToToday()
    {
        var window = PaidWindow("Journal");
        Save(Day(3), 3, "old note", [], "garden", "");
        Reload(window);
        Until(() => Shows(window, "old note"));
        // The page card is the border with a cursor set that holds the note.
        Press(window, Find<Border>(window, b => b.Cursor is not null && Texts(b).Contains("old note")));
        var editor = Dialog(window);
        Find<TextBox>(editor, b => b.Text == "old note").Text = "new note";
        Click(editor, "Save");
        Until(() => Shows(window, "new note"));

        Click(window, "New page");
        editor = Dialog(window);
        var picker = Find<CalendarDatePicker>(editor, _ => true);
        // The picker ends at today, so no day that hasn't come yet can be picked.
        Assert.Equal(DateTime.Today, picker.DisplayDateEnd);
        picker.SelectedDate = DateTime.Today.AddDays(-5);
        // The fifth toggle is mood 5, as the assertion below expects.
        Press(editor, editor.GetVisualDescendants().OfType<ToggleButton>().ElementAt(4));
        Find<TextBox>(editor, b => b.Watermark == "How was your day?").Text = "a party";
        // Words and digits are dropped and only the first four emoji are kept, so 🌧 is lost.
        Below<TextBox>(editor, "Stickers (up to four emoji)").Text = "🎉 a 1 🎈 ⭐ 🌙 🌧";
        Below<AutoCompleteBox>(editor, "Category").Text = "garden";
        Below<TextBox>(editor, "Event").Text = "birthday";
        Click(editor, "Save");
        Until(() => Shows(window, "a party"));
        var pages = App.Api.PagesAsync();
        Until(() => pages.IsCompleted);
        var page = pages.Result!.Value.Entries.Single(e => e.Day == Day(5));
        Assert.Equal((5, "a party", "garden", "birthday"), (page.Mood, page.Note, page.Category, page.Event));
        Assert.Equal(["🎉", "🎈", "⭐", "🌙"], page.Stickers);
        window.Close();
    }

    [AvaloniaFact]
    public void ThePassphraseLockSetsChangesLocksOpensRemovesAndErases()
    {
        var window = PaidWindow("Journal");
        Save(Day(0), 4, "secret", [], "", "");
        // "short" has fewer than 8 characters, so it is refused and the journal stays without a
        // lock.
        Lock(window, "Set passphrase", newPhrase: "short");
        Assert.Equal("none", window.State!.Lock);
        Lock(window, "Set passphrase", newPhrase: "first phrase");
        Until(() => window.State!.Lock == "open");
        Lock(window, "Change passphrase", "first phrase", "second phrase");
        Lock(window, "Lock now");
        Until(() => window.State!.Lock == "locked" && Shows(window, "Journal locked"));
        Tab(window, "Today");
        Assert.True(Shows(window, "Journal locked") && !Shows(window, "secret"));

        // After the change, the old phrase no longer opens the journal.
        Field(window, "Passphrase").Text = "first phrase";
        Click(window, "Open");
        Until(() => Shows(window, "That passphrase is not right."));
        Field(window, "Passphrase").Text = "second phrase";
        Click(window, "Open");
        Until(() => window.State!.Lock == "open");
        // The program started again keeps the journal open with the token it stored.
        var load = new HabitsApi(App.Account, App.Settings).LoadAsync();
        Until(() => load.IsCompleted);
        Assert.Equal("open", load.Result.State!.Lock);

        Tab(window, "Journal");
        Lock(window, "Remove passphrase", "second phrase");
        Until(() => window.State!.Lock == "none");
        Lock(window, "Set passphrase", newPhrase: "third phrase");
        Until(() => window.State!.Lock == "open");
        Lock(window, "Lock now");
        Until(() => window.State!.Lock == "locked");
        // Erasing needs the word ERASE typed in. It clears the pages and the phrase together, so
        // today's "secret" page is gone.
        Click(window, "Forgot passphrase");
        var erase = Dialog(window);
        Field(erase, "ERASE").Text = "ERASE";
        Click(erase, "Erase journal");
        Until(() => window.State!.Lock == "none" && window.State.TodayPage is null);
        window.Close();
    }

    [AvaloniaFact]
    public void UnlockTokensExpireAMinuteEarlyAndGoAfterLockAndRemove()
    {
        var window = PaidWindow();
        HabitsApi.Result Lock(string action, string phrase = "", string newPhrase = "")
        {
            var call = App.Api.LockAsync(action, phrase, newPhrase);
            Until(() => call.IsCompleted);
            return call.Result;
        }
        // The expiry is taken within the window from just before the call to just after it.
        var before = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        Assert.True(Lock("set", newPhrase: "a long phrase").Ok);
        var until = double.Parse(App.Settings.Get("unlockUntil")!, CultureInfo.InvariantCulture);
        // The stand-in grants 8 hours.
        Assert.InRange(until, before + 8 * 3600 - 60, DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 8 * 3600 - 60);
        Assert.NotNull(App.Settings.Get("unlock"));
        // Locking drops the stored token. Removing the passphrase does the same below.
        Assert.True(Lock("lock").Ok);
        Assert.Null(App.Settings.Get("unlock"));

        var wrong = Lock("unlock", "not it");
        // A wrong passphrase returns 403, and no token is stored for it.
        Assert.Equal((false, 403), (wrong.Ok, wrong.Status));
        Assert.True(Lock("unlock", "a long phrase").Ok);
        Assert.NotNull(App.Settings.Get("unlock"));
        Assert.True(Lock("remove", "a long phrase").Ok);
        Assert.Null(App.Settings.Get("unlock"));
        window.Close();
    }

    [Fact]
    public void ParseStickersKeepsUpToFourSymbolClusters()
    {
        // A flag and a skin-toned thumb each count as one sticker, and ❤ right after 👍🏽 is split
        // off from it. "a1" is dropped, and 🌙 is the fifth so it is cut.
        Assert.Equal(["🇷🇴", "👍🏽", "❤", "⭐"], Model.ParseStickers(" 🇷🇴 a1 👍🏽❤ ⭐ 🌙"));
        Assert.Equal(["🙂"], Model.ParseStickers("ok 🙂 42"));
        Assert.Empty(Model.ParseStickers("   "));
    }

    [Fact]
    public void ParsePagesNeedsTheFormatAndARealTrueForOlderPages()
    {
        // The non-object entry 7 is skipped. An entry with only a day gets a null mood and an
        // empty note.
        var pages = Model.ParsePages(JsonNode.Parse("""
            {"format": 1, "hasOlder": true,
             "entries": [{"day": "2026-12-14", "mood": 5, "note": "n", "stickers": ["⭐"], "category": "c", "event": "e"},
                         {"day": "2026-12-13"}, 7]}
            """))!.Value;
        Assert.True(pages.HasOlder);
        Assert.Equal(2, pages.Entries.Count);
        Assert.Equal(new Entry("2026-12-14", 5, "n", pages.Entries[0].Stickers, "c", "e"), pages.Entries[0]);
        Assert.Equal((null, ""), (pages.Entries[1].Mood, pages.Entries[1].Note));
        // Only a JSON true marks older pages. The string "true" does not, a format other than 1
        // gives null, and so does null input.
        Assert.False(Model.ParsePages(JsonNode.Parse("""{"format": 1, "hasOlder": "true", "entries": []}"""))!.Value.HasOlder);
        Assert.Null(Model.ParsePages(JsonNode.Parse("""{"format": 2, "entries": []}""")));
        Assert.Null(Model.ParsePages(null));
    }
}
