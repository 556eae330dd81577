using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZaldaDex.Core;

public sealed record Release(string Version, int Build, IReadOnlyList<string> Notes, string Url, int LowestSupportedBuild);
public sealed record UpdateInfo(Release Latest, IReadOnlyList<Release> NewEntries, bool Required);

/// <summary>Release check and install analytics. Both fail silently.</summary>
public sealed class NativeApi
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private readonly string appId, version;
    private readonly int build, schema;
    private readonly Settings settings;
    private readonly string? baseUrl;
    private readonly string platform;
    private DateTime? openedAt;

    public NativeApi(string appId, string version, int build, int schema, Settings settings,
        string? baseUrl = null, string platform = "windows")
    {
        this.appId = appId; this.version = version; this.build = build; this.schema = schema;
        this.settings = settings; this.baseUrl = baseUrl; this.platform = platform;
    }

    private string Base => baseUrl ?? $"https://{appId}.zaldadex.com/api/_native";

    /// <summary>Everything newer than the installed build, newest first, so "What's new" can show
    /// every skipped release. An update is required when the installed build is below the highest
    /// lowest supported build.</summary>
    public static UpdateInfo? UpdateFor(int installedBuild, IReadOnlyList<Release> releases)
    {
        // Newest first, so newer[0] is the release offered.
        var newer = releases.Where(r => r.Build > installedBuild).OrderByDescending(r => r.Build).ToList();
        // Null means up to date, including when the list is empty.
        if (newer.Count == 0) return null;
        // Only releases with notes go into the "What's new" list; the required flag checks every
        // release, not just newer ones. Example: installed 40, releases with lowest supported
        // builds 35 and 42 give required.
        return new UpdateInfo(newer[0], newer.Where(r => r.Notes.Count > 0).ToList(),
            releases.Max(r => r.LowestSupportedBuild) > installedBuild);
    }

    /// <summary>The server's release list, skipping entries without a version, a build or an https URL.</summary>
    public static IReadOnlyList<Release> ParseReleases(string json)
    {
        try
        {
            var root = JsonNode.Parse(json)?["releases"]?.AsArray();
            if (root is null) return [];
            // Any malformed field (wrong type) throws and turns the whole list into an empty one.
            return root.Select(ParseRelease).OfType<Release>().ToList();
        }
        catch (Exception) { return []; }
    }

    private static Release? ParseRelease(JsonNode? r)
    {
        var version = r?["version"]?.GetValue<string>();
        var build = r?["build"]?.GetValue<int>() ?? 0;
        var url = r?["url"]?.GetValue<string>();
        // A missing or zero build, a blank version or a non-https URL drops only that entry.
        if (string.IsNullOrWhiteSpace(version) || build <= 0 || url is null
            || !url.StartsWith("https://", StringComparison.Ordinal)) return null;
        var notes = r?["notes"]?.AsArray().Select(n => n?.GetValue<string>()).OfType<string>().ToList() ?? [];
        // A missing lowest supported build counts as 0, which never forces an update.
        return new Release(version, build, notes, url, r?["lowestSupportedBuild"]?.GetValue<int>() ?? 0);
    }

    public async Task<UpdateInfo?> CheckForUpdateAsync(string language)
    {
        try
        {
            var json = await Http.GetStringAsync($"{Base}?platform={platform}&lang={language}");
            return UpdateFor(build, ParseReleases(json));
        }
        catch (Exception) { return null; }   // offline is normal, not an error
    }

    public void Started()
    {
        // The flag is set before sending, so "install" goes at most once even if the send fails.
        if (settings.Get("installed") is null)
        {
            settings.Set("installed", "1");
            // Fire and forget; SendAsync swallows its own errors.
            _ = SendAsync("install");
        }
        Opened();
    }

    public void Opened()
    {
        openedAt = DateTime.UtcNow;
        _ = SendAsync("open");
    }

    /// <summary>Reports the time this session's window was open, capped so a machine left
    /// overnight cannot skew the figures.</summary>
    public void Closed()
    {
        // Without a matching Opened this does nothing, and clearing openedAt stops a second Closed
        // from reporting twice.
        if (openedAt is not { } at) return;
        // Capped at 4 hours (14400 s); a 10 hour session reports 14400.
        var seconds = (int)Math.Min((DateTime.UtcNow - at).TotalSeconds, 4 * 3600);
        openedAt = null;
        // Waits at most 2 seconds so closing the app is not held up by a slow network.
        SendAsync("close", seconds).Wait(TimeSpan.FromSeconds(2));
    }

    private async Task SendAsync(string name, int seconds = 0)
    {
        var body = new JsonObject
        {
            ["installId"] = settings.InstallId, ["platform"] = platform, ["event"] = name, ["version"] = version,
            ["build"] = build, ["schema"] = schema, ["seconds"] = seconds,
            ["device"] = platform == "linux" ? "Linux PC" : "Windows PC",
            ["os"] = platform == "linux" ? $"Linux {Environment.OSVersion.Version}" : $"Windows {Environment.OSVersion.Version.Build}"
        };
        try
        {
            using var content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
            // The response status is not checked; only thrown errors are caught. Not resumed on
            // the UI thread, which Closed blocks while it waits.
            await Http.PostAsync(Base + "/events", content).ConfigureAwait(false);
        }
        catch (Exception) { }
    }
}
