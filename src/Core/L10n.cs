/*
 * Loads string catalogues from JSON files under Resources/strings beside the app and formats
 * looked-up text with a culture matching the chosen language. English is loaded when the class is
 * first used, and Use swaps in another language later. L looks in the current table, then in
 * English, then returns the key itself. P builds a plural-form key first and then looks it up the
 * same way.
 */
using System.Globalization;
using System.Text.Json;

namespace ZaldaDex.Core;

public static class L10n
{
    private static readonly string[] Languages = ["en", "de", "ro", "hu", "it", "es"];
    private static Dictionary<string, string> texts = Load("en");
    /// <summary>
    /// Until Use runs, the fallback is the same English dictionary as the current table.
    /// </summary>
    private static Dictionary<string, string> fallback = texts;

    public static string Language { get; private set; } = "en";
    public static CultureInfo Culture { get; private set; } = CultureInfo.CurrentCulture;

    /// <summary>Picks a supported language, using the system language when none is given
    /// and English when the language is not supported.</summary>
    public static void Use(string? language)
    {
        var requested = language ?? CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        Language = Languages.Contains(requested) ? requested : "en";
        texts = Load(Language);
        fallback = Language == "en" ? texts : Load("en");
        // Keeps the user's own culture when it has the same language, so regional formatting such
        // as de-AT survives; otherwise it uses the neutral culture.
        Culture = CultureInfo.CurrentCulture.TwoLetterISOLanguageName == Language
            ? CultureInfo.CurrentCulture : new CultureInfo(Language);
    }

    private static Dictionary<string, string> Load(string language)
    {
        var path = Path.Combine(AppContext.BaseDirectory, "Resources", "strings", $"{language}.json");
        // A missing file gives an empty table, so every lookup falls through to English or to the
        // key.
        return File.Exists(path)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? []
            : [];
    }

    public static string L(string key, params object[] args)
    {
        var s = texts.GetValueOrDefault(key) ?? fallback.GetValueOrDefault(key) ?? key;
        // Without arguments the text is returned unformatted, so literal braces need no escaping.
        return args.Length == 0 ? s : string.Format(Culture, s, args);
    }

    /// <summary>gettext-style plurals. Romanian has three forms; catalogues keep them in the
    /// same file as "key##category".</summary>
    public static string P(string key, int count, params object[] args)
    {
        var form = key + "##" + PluralCategory(count, Language);
        // English is only searched for "##other", so a German "files##one" that is missing falls
        // back to English "files##other".
        var s = texts.GetValueOrDefault(form) ?? texts.GetValueOrDefault(key + "##other")
            ?? fallback.GetValueOrDefault(key + "##other") ?? key;
        return string.Format(Culture, s, args.Length == 0 ? [count] : args);
    }

    /// <summary>
    /// For Romanian, 1 gives "one". 0, or last two digits from 2 to 19 (5, 112), gives "few".
    /// Anything else (20, 101, negatives) gives "other".
    /// </summary>
    public static string PluralCategory(int n, string language) =>
        language == "ro"
            ? n == 1 ? "one" : n == 0 || (n % 100 is >= 2 and <= 19) ? "few" : "other"
            : n == 1 ? "one" : "other";
}
