/*
 * Avalonia application that creates the shared services once, as static properties: settings,
 * account, native API and habits API. The HABITS_API environment variable, read once, sets the
 * account's API base and, with "/api/_native" appended, the native endpoint. Initialize picks the
 * language from the profile, loads the Fluent theme, replaces the accent colors and applies the
 * theme variant. Startup then creates the main window and reports start and close to the native
 * API except on a --shot run or in demo mode.
 */
using System.IO;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using ZaldaDex.Core;
using ZaldaDex.Habits.Data;

namespace ZaldaDex.Habits;

public sealed class App : Application
{
    public const string AppId = "habits";
    public const string Version = "0.1.0";
    public const int Build = 1;
    public const int DataFormat = 1;
    /// <summary>
    /// Demo is a constant false here, so only the --shot argument can skip the native start and
    /// close reporting.
    /// </summary>
    public static bool Demo => false;

    /// A part of the demo data.
    public static JsonNode? DemoPart(string key) =>
        JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Resources", "habits-demo.json")))?[key];

    public static Settings Settings { get; } = new("Habits");
    // HABITS_API, when set, replaces the maker's hosts for the app's API and the release endpoint.
    static readonly string? ApiHost = Environment.GetEnvironmentVariable("HABITS_API");
    /// <summary>
    /// Static initializers run in text order, so Settings and ApiHost must stay above the
    /// properties that read them, and Account above Api.
    /// </summary>
    public static Account Account { get; } = new(AppId, Settings) { ApiBase = ApiHost };
    public static NativeApi Native { get; } = new(AppId, Version, Build, DataFormat, Settings,
        ApiHost is null ? null : ApiHost + "/api/_native", "linux");
    public static HabitsApi Api { get; } = new(Account, Settings);

    public override void Initialize()
    {
        // Profile may be null, and then null is passed as the language.
        L10n.Use(Account.Profile?.Language);
        Styles.Add(new FluentTheme());
        // These keys replace the Fluent theme's system accent color and its lighter and darker
        // steps.
        Resources["SystemAccentColor"] = Color.Parse("#E4572E");
        Resources["SystemAccentColorLight1"] = Color.Parse("#E86E4B");
        Resources["SystemAccentColorLight2"] = Color.Parse("#ED8869");
        Resources["SystemAccentColorLight3"] = Color.Parse("#F2A88F");
        Resources["SystemAccentColorDark1"] = Color.Parse("#C44522");
        Resources["SystemAccentColorDark2"] = Color.Parse("#A1381B");
        Resources["SystemAccentColorDark3"] = Color.Parse("#7D2B14");
        ApplyTheme();
    }

    public static void ApplyTheme()
    {
        var app = Current!;
        // A --theme start argument wins over the stored setting; any value other than light or
        // dark, or none at all, gives ThemeVariant.Default.
        var theme = MainWindow.StartArgument("--theme") ?? Settings.Get("theme");
        app.RequestedThemeVariant = theme switch
        {
            "light" => ThemeVariant.Light,
            "dark" => ThemeVariant.Dark,
            _ => ThemeVariant.Default
        };
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Only a classic desktop lifetime gets a window.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
        {
            var window = new MainWindow();
            lifetime.MainWindow = window;
            if (MainWindow.StartArgument("--shot") == null && !Demo)
            {
                // The close hook is attached before Started, so closing is always reported once
                // start has been.
                window.Closed += (_, _) => Native.Closed();
                Native.Started();
            }
        }
        base.OnFrameworkInitializationCompleted();
    }
}
