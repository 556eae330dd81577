using System;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using ZaldaDex.Core;
using ZaldaDex.Habits.Data;
using ZaldaDex.Habits.Pages;

namespace ZaldaDex.Habits;

/// <summary>
/// The desktop window.  A navigation column on the left, the page for the chosen section
/// on the right, and an update button that only appears when there is one to apply.
/// </summary>
public sealed class MainWindow : Window
{
    /// <summary>
    /// The navigation column is fixed at 240 pixels; the page column takes the rest of the width.
    /// </summary>
    readonly Grid layout = new() { ColumnDefinitions = new ColumnDefinitions("240,*") };
    readonly ListBox nav = new() { Margin = new Thickness(8, 16, 8, 8) };
    readonly ContentControl body = new();
    /// <summary>
    /// Stays hidden until an update check returns something, so a run with no update never shows
    /// it.
    /// </summary>
    readonly Button update = new()
    {
        IsVisible = false,
        Margin = new Thickness(8, 0, 8, 12),
        HorizontalAlignment = HorizontalAlignment.Stretch,
        HorizontalContentAlignment = HorizontalAlignment.Center,
        Content = L10n.L("update_available"),
    };
    readonly Border banner = new()
    {
        IsVisible = false,
        CornerRadius = new CornerRadius(8),
        Padding = new Thickness(16, 10),
        Margin = new Thickness(0, 0, 0, 24),
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Bottom,
    };
    readonly TextBlock bannerText = new() { Foreground = Brushes.White };
    /// <summary>
    /// The order here is what --tab is matched against, and it has to match the order of the
    /// navigation items.
    /// </summary>
    readonly string[] tabs = ["today", "habits", "journal", "account"];
    DispatcherTimer? bannerTimer;
    UpdateInfo? updateInfo;
    string? refused;
    bool loadFailed;
    bool active = true;

    /// <summary>What the server returned for this account, and whether we have any.</summary>
    public HabitsState? State { get; private set; }

    public MainWindow()
    {
        Title = $"{L10n.L("app_name")} · ZaldaDex";
        Icon = new WindowIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "AppIcon.png"));
        // --size takes the form WIDTHxHEIGHT, e.g. "1280x720". A part that does not parse falls
        // back to 1100 or 800 on its own.
        var size = StartArgument("--size")?.Split('x');
        Width = size is { Length: 2 } && int.TryParse(size[0], out var w) ? w : 1100;
        Height = size is { Length: 2 } && int.TryParse(size[1], out var h) ? h : 800;
        // Each label keeps its text's key, so Show can write it again in another language.
        foreach (var (tag, label) in new[] {
            ("today", "tab_today"), ("habits", "tab_habits"),
            ("journal", "tab_journal"), ("account", "dq_account")
        })
        {
            nav.Items.Add(new ListBoxItem
            {
                Content = new TextBlock { Text = L10n.L(label), Tag = label, FontSize = 15, Margin = new Thickness(8, 6) },
                Tag = tag,
            });
        }
        // Every change of selection builds the page again, because Show always creates a fresh
        // control.
        nav.SelectionChanged += (_, _) =>
        {
            if (nav.SelectedItem is ListBoxItem item && item.Tag is string tag)
                Show(tag);
        };
        update.Click += async (_, _) =>
        {
            if (updateInfo is not null)
                await UpdateWindow.ShowAsync(this, updateInfo);
        };
        var side = new DockPanel();
        DockPanel.SetDock(update, Dock.Bottom);
        side.Children.Add(update);
        side.Children.Add(nav);
        layout.Children.Add(side);
        Grid.SetColumn(body, 1);
        layout.Children.Add(body);
        banner.Child = bannerText;
        Grid.SetColumn(banner, 1);
        layout.Children.Add(banner);
        Content = layout;

        // Account changes may be raised off the UI thread, so the reload is posted to the
        // dispatcher. Busy going on and off raises them too; only a change of profile reloads, so
        // a sign-in form keeps its fields and its error.
        var shown = App.Account.Profile;
        App.Account.Changed += () => Dispatcher.UIThread.Post(() =>
        {
            if (Equals(shown, App.Account.Profile)) return;
            shown = App.Account.Profile;
            _ = ReloadAsync();
        });
        // A --tab value that is unknown gives -1, which Math.Max turns into the first tab. Setting
        // the index raises SelectionChanged, so a page is shown before any data has loaded.
        nav.SelectedIndex = Math.Max(0, Array.IndexOf(tabs, StartArgument("--tab") ?? "today"));
        Activated += (_, _) =>
        {
            // The window reloads only when it comes back after being deactivated. The first
            // activation does not reload, because active starts as true.
            if (!active)
                _ = ReloadAsync();
            active = true;
        };
        Deactivated += (_, _) => active = false;
        // This call is not awaited. Until it finishes, State is null and the page shows a progress
        // bar.
        _ = ReloadAsync();
        // The saved profile is brought up to date; a token the server no longer knows signs out.
        _ = App.Account.RefreshAsync();
        if (StartArgument("--shot") is { } shot)
        {
            // A screenshot run returns here and skips the update check, so an update window cannot
            // cover the capture.
            Opened += async (_, _) => await SaveShotAsync(shot);
            return;
        }
        if (!App.Demo)
            _ = CheckForUpdateAsync();
    }

    /// <summary>A development switch read from the command line, e.g. <c>--shot /tmp/a.png</c>.</summary>
    public static string? StartArgument(string name)
    {
        var args = Environment.GetCommandLineArgs();
        var i = Array.IndexOf(args, name);
        // A switch given as the last argument has no value, so it counts as absent.
        return i < 0 || i + 1 >= args.Length ? null : args[i + 1];
    }

    string CurrentTag => (nav.SelectedItem as ListBoxItem)?.Tag as string ?? "today";

    /// <summary>Waits for the view to be laid out, paints the window, writes it to a file and closes.</summary>
    async Task SaveShotAsync(string file)
    {
        // The fixed 2.5 second wait gives the first load time to finish before the window is
        // captured.
        await Task.Delay(2500);
        // The size uses the window bounds truncated to whole pixels and takes no account of the
        // render scaling.
        using var bitmap = new RenderTargetBitmap(new PixelSize((int)Bounds.Width, (int)Bounds.Height));
        bitmap.Render(this);
        bitmap.Save(file);
        Close();
    }

    /// <summary>Shows a message bar at the bottom of the window for a few seconds.</summary>
    public void Say(string text, bool failed = false)
    {
        bannerText.Text = text;
        banner.Background = new SolidColorBrush(
            failed ? Color.Parse("#B3261E") : Color.Parse("#2E7D32"));
        banner.IsVisible = true;
        // The old timer is stopped before it is replaced, so a new message cannot be hidden early
        // by an earlier timer.
        bannerTimer?.Stop();
        bannerTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        bannerTimer.Tick += (_, _) => { banner.IsVisible = false; bannerTimer?.Stop(); };
        bannerTimer.Start();
    }

    /// <summary>Reports an outcome and, on success, reloads so every page shows the saved data.</summary>
    /// <returns>Whether it worked.</returns>
    public async Task<bool> AfterAsync(HabitsApi.Result result,
        string? success = "")
    {
        if (result.Ok)
        {
            if (success is not null)
                Say(success.Length == 0 ? L10n.L("saved") : success);
            await ReloadAsync();
        }
        else
            Say(result.Status == 403 ? L10n.L("wrong_phrase") : result.Error ?? L10n.L("save_failed"), true);
        return result.Ok;
    }

    /// <summary>Fetches the current data and redraws.  Stays on what it had if nothing came back.</summary>
    public async Task ReloadAsync()
    {
        if (App.Demo)
        {
            State = Model.ParseState(App.DemoPart("state"));
            Show(CurrentTag);
            return;
        }
        if (!App.Account.SignedIn)
        {
            State = null;
            Show(CurrentTag);
            return;
        }
        // A refusal clears the state. A plain failure keeps the previous state, so the pages go on
        // showing stale data.
        var (data, refusal) = await App.Api.LoadAsync();
        refused = refusal;
        if (refusal is not null)
            State = null;
        else if (data is not null)
            State = data;
        // Only counts as a failure when there is nothing at all to show.
        loadFailed = data is null && refusal is null && State is null;
        Show(CurrentTag);
    }

    /// <summary>Shown when the data could not be fetched and there is nothing cached to show.</summary>
    Control LoadProblem()
    {
        var panel = new StackPanel
        {
            Spacing = 12,
            MaxWidth = 480,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                Ui.Body(string.IsNullOrEmpty(refused) ? L10n.L("load_failed") : refused!),
            },
        };
        if (refused is not null)
        {
            // English uses the bare site path; every other language adds its code as a path
            // segment.
            var page = $"https://product.example{(L10n.Language == "en" ? "" : "/" + L10n.Language)}";
            panel.Children.Add(Ui.Accent(L10n.L("subscribe_open"), (_, _) => Ui.Open(page)));
        }
        panel.Children.Add(Ui.Plain(L10n.L("retry"), async (_, _) => await ReloadAsync()));
        return panel;
    }

    async Task CheckForUpdateAsync()
    {
        updateInfo = await App.Native.CheckForUpdateAsync(L10n.Language);
        if (updateInfo is null)
            return;
        update.IsVisible = true;
        // A required update opens its window straight away as well as showing the button.
        if (updateInfo.Required)
            await UpdateWindow.ShowAsync(this, updateInfo);
    }

    /// <summary>Switches the right-hand page to the given section.</summary>
    public void Show(string tag)
    {
        // The labels follow the language, which a sign-in can change.
        foreach (var label in nav.Items.OfType<ListBoxItem>().Select(item => (TextBlock)item.Content!))
            label.Text = L10n.L((string)label.Tag!);
        // The account page is always reachable, whether or not the person is signed in or the data
        // has loaded.
        if (tag == "account")
            body.Content = new AccountPage(this);
        else if (!App.Account.SignedIn && !App.Demo)
            body.Content = new SignedOutPage(this);
        else if (refused is not null || loadFailed)
            body.Content = LoadProblem();
        else if (State is null)
            body.Content = new ProgressBar { IsIndeterminate = true, Width = 200, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        else
            body.Content = tag switch
            {
                "habits" => new HabitsPage(this, State),
                "journal" => new JournalPage(this, State),
                _ => new TodayPage(this, State),
            };
    }
}
