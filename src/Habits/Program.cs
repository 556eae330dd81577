using System;
using System.Threading.Tasks;
using Avalonia;
using ZaldaDex.Core;

namespace ZaldaDex.Habits;

public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // Faults in tasks nobody awaited, such as the fire-and-forget reloads, are marked observed
        // so they are silently dropped.
        TaskScheduler.UnobservedTaskException += (_, e) => e.SetObserved();
        // Any unhandled exception ends the process with exit code 1, so whatever started it sees
        // the failure.
        AppDomain.CurrentDomain.UnhandledException += (_, _) => Environment.Exit(1);
        var result = BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        // Exits explicitly with the lifetime's result instead of waiting for other foreground
        // threads to end.
        Environment.Exit(result);
        return result;
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UsePlatformDetect();
}
