using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(ZaldaDex.Habits.Tests.TestApp))]
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ZaldaDex.Habits.Tests;

/// The program's own app builder, headless, with its settings folder in a fresh temporary
/// directory, pointed at the stand-in server (stubs/Server) on a free loopback port and at
/// stubs/xdg-open for the browser.
public static class TestApp
{
    public static string Stub { get; private set; } = "";
    public static Process StubProcess { get; private set; } = null!;
    /// The release list the stand-in serves, a JSON array that tests rewrite.
    public static readonly string Releases = Path.GetTempFileName();
    public static readonly HttpClient Http = new();
    /// Where stubs/xdg-open writes the URLs it is given, in the TMPDIR set below.
    public static string OpenLog => Path.Combine(Path.GetTempPath(), "xdg-open.log");

    public static bool Opened(string url) => File.Exists(OpenLog) && File.ReadAllText(OpenLog).Contains(url);

    public static AppBuilder BuildAvaloniaApp()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME",
            Directory.CreateTempSubdirectory("habits-tests").FullName);
        StartStub();
        return Program.BuildAvaloniaApp().UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
    }

    static void StartStub()
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(root.FullName, "stubs"))) root = root.Parent!;
        var stubs = Path.Combine(root.FullName, "stubs");
        var server = Directory.GetFiles(Path.Combine(stubs, "Server", "bin"), "Server.dll", SearchOption.AllDirectories)
            .OrderByDescending(File.GetLastWriteTimeUtc).First();
        File.WriteAllText(Releases, "[]");
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        var process = StubProcess = Process.Start(new ProcessStartInfo("dotnet") { ArgumentList = { server, port.ToString(), "--releases", Releases } })!;
        AppDomain.CurrentDomain.ProcessExit += (_, _) => process.Kill();
        // stubs/xdg-open writes the URLs it is given to $TMPDIR/xdg-open.log.
        Environment.SetEnvironmentVariable("TMPDIR", Directory.CreateTempSubdirectory("habits-open").FullName);
        Stub = $"http://127.0.0.1:{port}";
        Environment.SetEnvironmentVariable("HABITS_API", Stub);
        Environment.SetEnvironmentVariable("PATH", stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
        for (var i = 0; i < 100; i++)
        {
            try { Http.GetStringAsync(Stub + "/api/app/v1/auth/providers").Wait(); return; }
            catch (AggregateException) { Thread.Sleep(100); }
        }
        throw new InvalidOperationException("the stand-in server did not start");
    }

    /// Runs the dispatcher until the condition holds, for work that waits on the network.
    public static void Until(Func<bool> done, int seconds = 10)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done() && DateTime.UtcNow < end)
        {
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(20);
        }
        Dispatcher.UIThread.RunJobs();
        Xunit.Assert.True(done(), "timed out");
    }

    /// Every text a person sees in the window: text blocks, button captions and field hints.
    public static List<string> Texts(Control root) =>
        root.GetVisualDescendants().Where(v => v.IsEffectivelyVisible).Select(v => v switch
        {
            TextBlock t => t.Text,
            TextPresenter p => p.Text,
            TextBox b => b.Watermark,
            _ => null,
        }).OfType<string>().ToList();

    public static bool Shows(Control root, string text) => Texts(root).Any(t => t.Contains(text));

    public static T Find<T>(Control root, Func<T, bool> match) where T : Visual =>
        root.GetVisualDescendants().OfType<T>().First(match);

    public static Button Button(Control root, string text) =>
        Find<Button>(root, b => b.IsEffectivelyVisible && (b.Content as string == text
            || (b.Content as TextBlock)?.Text == text));

    public static void Click(Control root, string text) =>
        Button(root, text).RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));

    /// A mouse click in the middle of a control, as a person makes it.
    public static void Press(Window window, Visual control)
    {
        var at = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), window)!.Value;
        window.MouseDown(at, Avalonia.Input.MouseButton.Left);
        window.MouseUp(at, Avalonia.Input.MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
    }

    public static TextBox Field(Control root, string hint) => Find<TextBox>(root, b => b.Watermark == hint);

    /// The dialog the window has open, once it shows.
    public static Window Dialog(Window owner)
    {
        Until(() => owner.OwnedWindows.Count > 0);
        var dialog = owner.OwnedWindows[^1];
        Until(() => dialog.IsVisible);
        return dialog;
    }

    /// Picks a page in the navigation column, as a click there does.
    public static void Tab(Window window, string label)
    {
        var nav = Find<ListBox>(window, _ => true);
        nav.SelectedItem = nav.Items.OfType<ListBoxItem>().First(i => (i.Content as TextBlock)?.Text == label);
        Dispatcher.UIThread.RunJobs();
    }

    /// A window on the given page with nobody signed in, in English.
    public static MainWindow SignedOutWindow(string tab = "Today")
    {
        if (App.Account.SignedIn)
        {
            var signOut = App.Account.SignOutAsync();
            Until(() => signOut.IsCompleted);
        }
        Core.L10n.Use("en");
        var window = new MainWindow();
        window.Show();
        Tab(window, tab);
        Until(() => Shows(window, "Continue with Google"));
        return window;
    }

    /// A window with a new account that signed up in the browser and was marked paid, on the
    /// given page once its data has loaded.
    public static MainWindow PaidWindow(string tab = "Today")
    {
        var window = SignedOutWindow(tab);
        Click(window, "No account? Sign up");
        Until(() => App.Account.SignedIn, 20);
        MarkPaid(App.Account.Profile!.Email);
        Reload(window);
        Until(() => window.State is not null);
        return window;
    }

    public static void Reload(MainWindow window)
    {
        var reload = window.ReloadAsync();
        Until(() => reload.IsCompleted);
    }

    public static void MarkPaid(string email) =>
        Http.PostAsJsonAsync(Stub + "/_test/paid", new { email }).Result.EnsureSuccessStatusCode();

    /// Waits for a write the page started to land and the page to be drawn again.
    public static void Reloaded(MainWindow window, Func<Data.HabitsState, bool> done) =>
        Until(() => window.State is { } s && done(s));

    public static MainWindow SignedInWindow(string email, string tab = "Today")
    {
        var window = SignedOutWindow(tab);
        Field(window, "E-mail").Text = email;
        Field(window, "Password").Text = "habits123";
        Click(window, "Sign in");
        Until(() => App.Account.SignedIn);
        return window;
    }
}
