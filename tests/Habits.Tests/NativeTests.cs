/*
 * Covers the update check and the usage events. The window tests rewrite the release list that the
 * test server reads and follow the dialogs that result. The event test reads back what the server
 * received for this install, and the theme test checks both the live theme and the saved setting.
 * UpdateFor and ParseReleases are also tested directly on hand-built lists and JSON.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Styling;
using Xunit;
using ZaldaDex.Core;
using static ZaldaDex.Habits.Tests.TestApp;

namespace ZaldaDex.Habits.Tests;

public class NativeTests
{
    /// <summary>
    /// LOWEST is replaced per case. With 1 the update is optional and with 2 a dialog opens at
    /// start, so the test relies on the running build being at least 1 and below 2.
    /// </summary>
    const string Newer = """
        [{"version": "0.2.0", "build": 2, "url": "https://downloads.example/0.2.0", "notes": ["Faster start"]},
         {"version": "0.3.0", "build": 3, "url": "https://downloads.example/0.3.0", "notes": ["Darker dark"], "lowestSupportedBuild": LOWEST}]
        """;

    [AvaloniaFact]
    public void ANewerReleaseShowsTheUpdateButtonAndARequiredOneOpensItsWindow()
    {
        File.WriteAllText(Releases, Newer.Replace("LOWEST", "1"));
        // The finally block rewrites an empty list, so later windows find no update.
        try
        {
            var window = SignedOutWindow();
            Until(() => Button(window, "Update available").IsVisible);
            // An optional update only shows the button and opens no window by itself.
            Assert.Empty(window.OwnedWindows);
            Click(window, "Update available");
            var update = Dialog(window);
            // The notes are listed newest release first, each under its own heading.
            Assert.Equal(["What's new in 0.3.0", "• Darker dark", "What's new in 0.2.0", "• Faster start"],
                Texts(update).Where(t => t.StartsWith("What's new") || t.StartsWith("•")));
            // The log is deleted so that Opened sees only the URL opened by the next click.
            File.Delete(OpenLog);
            Click(update, "Close");
            Until(() => window.OwnedWindows.Count == 0);
            Click(window, "Update available");
            Click(Dialog(window), "Update now");
            Until(() => Opened("https://downloads.example/0.3.0"));
            // Only the newest release's URL is opened, not the older one's.
            Assert.False(Opened("0.2.0"));
            window.Close();

            // Raising the lowest supported build above the running build makes the update
            // required, and its dialog opens at start with no click.
            File.WriteAllText(Releases, Newer.Replace("LOWEST", "2"));
            window = SignedOutWindow();
            Assert.True(Shows(Dialog(window), "This version is no longer supported."));
            window.Close();
        }
        finally { File.WriteAllText(Releases, "[]"); }
    }

    [AvaloniaFact]
    public void TheFirstStartReportsInstallThenOpenAndClosingReportsItsSeconds()
    {
        // Events are filtered to this install's id and sorted, so events from other installs and
        // the order they arrive in do not matter.
        List<string> Events() => Http.GetFromJsonAsync<JsonArray>(Stub + "/_test/events").Result!
            .Where(e => e!["installId"]!.GetValue<string>() == App.Settings.InstallId)
            .Select(e => e!["event"]!.GetValue<string>()).Order().ToList();
        App.Native.Started();
        // The first start sends both install and open. A second start adds only open.
        Until(() => Events().Count == 2);
        Assert.Equal(["install", "open"], Events());
        App.Native.Started();
        Until(() => Events().Count == 3);
        Assert.Equal(["install", "open", "open"], Events());
        // Closing is held up only by a slow network, and this one answers at once.
        var closing = System.Diagnostics.Stopwatch.StartNew();
        App.Native.Closed();
        Assert.InRange(closing.Elapsed.TotalSeconds, 0, 1.5);
        Until(() => Events().Contains("close"));
        // The count is checked at once, so a second Closed adds no event that has arrived by then.
        App.Native.Closed();
        Assert.Equal(4, Events().Count);
    }

    [AvaloniaFact]
    public void TheThemeChoiceAppliesAtOnceAndIsKept()
    {
        var window = SignedOutWindow("Account");
        // Press makes a real mouse click, so the radio button's own handling runs.
        Press(window, Find<RadioButton>(window, r => r.Content as string == "Dark"));
        Assert.Equal(ThemeVariant.Dark, App.Current!.RequestedThemeVariant);
        Assert.Equal("dark", new Settings("Habits").Get("theme"));
        Press(window, Find<RadioButton>(window, r => r.Content as string == "Automatic (follow the system)"));
        Assert.Equal(ThemeVariant.Default, App.Current!.RequestedThemeVariant);
        // Choosing automatic removes the saved key rather than storing a value.
        Assert.Null(new Settings("Habits").Get("theme"));
        window.Close();
    }

    /// <summary>
    /// R makes a release whose version and URL follow its build. A lowest of 0 sets no floor.
    /// </summary>
    static Release R(int build, int lowest = 0, params string[] notes) =>
        new($"0.{build}", build, notes, $"https://downloads.example/{build}", lowest);

    [Fact]
    public void UpdateForOffersTheNewestAndRequiresBelowAnyLowestSupportedBuild()
    {
        Assert.Null(NativeApi.UpdateFor(40, []));
        // Builds at or below the running one offer nothing, even one whose lowest equals 40.
        Assert.Null(NativeApi.UpdateFor(40, [R(39), R(40, 40)]));
        // The newest build is found whatever the list order. The other newer builds come newest
        // first, and R(30, 35) is older, so it is left out.
        var update = NativeApi.UpdateFor(40, [R(41, 0, "a"), R(43, 0), R(42, 0, "b"), R(30, 35)])!;
        Assert.Equal(43, update.Latest.Build);
        Assert.Equal([42, 41], update.NewEntries.Select(r => r.Build));
        Assert.False(update.Required);
        // Any release's floor counts, not only the newest one's: 41 is above 40, so the update is
        // required.
        Assert.True(NativeApi.UpdateFor(40, [R(41), R(30, 41)])!.Required);
        // A floor equal to the running build does not require the update; it must be strictly
        // higher.
        Assert.False(NativeApi.UpdateFor(40, [R(41, 40)])!.Required);
    }

    [Fact]
    public void ParseReleasesDropsIncompleteEntriesAndAMalformedListWhole()
    {
        // Entries are dropped for a missing url, an empty version, build 0 and a non-https url,
        // leaving builds 5 and 10.
        var releases = NativeApi.ParseReleases("""
            {"releases": [
              {"version": "1.0", "build": 5, "url": "https://d.example/5", "notes": ["n"], "lowestSupportedBuild": 3},
              {"version": "1.1", "build": 6},
              {"version": "", "build": 7, "url": "https://d.example/7"},
              {"version": "1.2", "build": 0, "url": "https://d.example/8"},
              {"version": "1.3", "build": 9, "url": "http://d.example/9"},
              {"version": "1.4", "build": 10, "url": "https://d.example/10"}]}
            """);
        Assert.Equal([5, 10], releases.Select(r => r.Build));
        Assert.Equal(["n"], releases[0].Notes);
        Assert.Equal(3, releases[0].LowestSupportedBuild);
        Assert.Equal((0, 0), (releases[1].Notes.Count, releases[1].LowestSupportedBuild));
        // A build given as a string empties the whole list instead of dropping just that entry.
        Assert.Empty(NativeApi.ParseReleases("""{"releases": [{"version": "1", "build": "5", "url": "https://d.example/5"}]}"""));
        Assert.Empty(NativeApi.ParseReleases("""{"other": []}"""));
        Assert.Empty(NativeApi.ParseReleases("not json"));
    }
}
