using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Headless;
using Avalonia.Threading;
using Avalonia.VisualTree;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(ZaldaDex.Habits.Tests.TestApp))]
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ZaldaDex.Habits.Tests;

/// The program's own app builder, headless, with its settings folder in a fresh temporary
/// directory.
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME",
            Directory.CreateTempSubdirectory("habits-tests").FullName);
        return Program.BuildAvaloniaApp().UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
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
        root.GetVisualDescendants().Select(v => v switch
        {
            TextBlock t => t.Text,
            TextPresenter p => p.Text,
            TextBox b => b.Watermark,
            _ => null,
        }).OfType<string>().ToList();

    public static T Find<T>(Control root, Func<T, bool> match) where T : Visual =>
        root.GetVisualDescendants().OfType<T>().First(match);

    public static Button Button(Control root, string text) =>
        Find<Button>(root, b => b.Content as string == text
            || (b.Content as TextBlock)?.Text == text);
}
