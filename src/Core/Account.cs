/*
 * Keeps one device's sign-in to a remote service and makes authenticated calls for the app. There
 * are two ways to sign in. One sends the browser to a sign-in page with a PKCE-style challenge and
 * catches the redirect on a loopback listener. The other posts an email and password. The bearer
 * token is never held in a field: each read of Token runs secret-tool or reads the fallback file.
 * The profile JSON is cached in Settings and rebuilt on construction. Every successful sign-in
 * stores the token, saves the profile and sets Profile. Forget clears all three, and a 401 from
 * the app API or the profile endpoint triggers it.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Net.Http;
using System.Security.Cryptography;
using System.IO;
using System.Text;
using System.Text.Json.Nodes;

namespace ZaldaDex.Core;

/// One device login: a bearer token and the profile the server returns. The
/// token lands in the session keyring through secret-tool, or, where no
/// keyring answers, in a file only its owner may read.
public sealed class Account(string appId, Settings settings)
{
    /// <summary>
    /// Shared by every request; a request passing the 15-second timeout surfaces as
    /// TaskCanceledException, which each caller catches alongside HttpRequestException.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private readonly string _appId = appId;
    private readonly Settings _settings = settings;

    public event Action? Changed;

    public string? ApiBase { get; init; }
    /// <summary>
    /// Without ApiBase the host is a subdomain named after the app id under the fixed domain.
    /// </summary>
    private string AppBase => ApiBase ?? "https://" + _appId + ".zaldadex.com";
    // HABITS_API points the sign-in site at another host, such as a stand-in on this machine.
    private static readonly string Site = Environment.GetEnvironmentVariable("HABITS_API") ?? "https://zaldadex.com";

    /// <summary>
    /// Built from the cached profile JSON, so a launch without network still shows the last known
    /// profile; unreadable JSON yields null through Parse.
    /// </summary>
    public Profile? Profile { get; private set; } = Profile.From(Parse(settings.Get("profile")));
    public bool Busy { get; private set; }

    /// <summary>
    /// Stored JSON that fails to parse reads as null instead of throwing.
    /// </summary>
    private static JsonNode? Parse(string? json)
    {
        try { return json == null ? null : JsonNode.Parse(json); }
        catch (System.Text.Json.JsonException) { return null; }
    }

    // The session's SecretService through secret-tool first; a mode-0600 file
    // only when no keyring is reachable.
    private string? Token
    {
        // Each get spawns secret-tool and can wait up to five seconds, which is why methods copy
        // it into a local once.
        get => ReadToken();
        set => WriteToken(value);
    }

    private string? ReadToken()
    {
        // ran is true only when secret-tool exited 0, so a missing tool, a failed lookup or an
        // empty answer falls through to the file.
        var value = RunSecretTool(["lookup", "service", "zaldadex", "app", _appId], null, out var ran);
        if (ran && !string.IsNullOrWhiteSpace(value)) return value.Trim();
        try { return File.Exists(TokenFile) ? File.ReadAllText(TokenFile).Trim() : null; }
        catch (IOException) { return null; }
    }

    /// <summary>
    /// Clearing both stores means a token written to the file earlier cannot be read back later,
    /// when the keyring fails, after a newer token went to the keyring.
    /// </summary>
    private void WriteToken(string? value)
    {
        // Always clear both stores first.
        RunSecretTool(["clear", "service", "zaldadex", "app", _appId], null, out _);
        try { if (File.Exists(TokenFile)) File.Delete(TokenFile); }
        catch (IOException) { }
        if (value == null) return;
        // The token goes in on standard input, not as a command-line argument.
        RunSecretTool(["store", "--label=ZaldaDex " + _appId, "service", "zaldadex", "app", _appId], value, out var stored);
        if (stored) return;
        // Reached only when the keyring store did not exit 0.
        File.WriteAllText(TokenFile, value);
        // Owner read and write only.
        File.SetUnixFileMode(TokenFile, UnixFileMode.UserRead | UnixFileMode.UserWrite);
    }

    private string DeviceName() => "Linux PC";

    /// <summary>
    /// 32 random bytes give 44 Base64 characters with one '=' pad, so the verifier is 43 URL-safe
    /// characters.
    /// </summary>
    public static string NewVerifier() => Base64Url(RandomNumberGenerator.GetBytes(32));
    /// <summary>
    /// The server can later hash the verifier sent with the code and compare it with this challenge
    /// from the URL.
    /// </summary>
    public static string ChallengeOf(string verifier) => Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));

    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// Opens the browser and waits up to ten minutes for the loopback
    /// redirect. Returns false when no matching answer arrives or the wait is
    /// cancelled. [mode=signup] is the one real difference.
    public async Task<bool> SignInAsync(bool signUp, string doneTitle, string doneText, string? with = null)
    {
        var verifier = NewVerifier();
        // The first 24 characters of a separate random string, echoed back by the redirect to tie
        // the answer to this attempt.
        var state = NewVerifier()[..24];
        // Port 0 lets the OS pick a free port; it is read back on the next lines to build the
        // redirect address.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var url = Site
            + "/app/connect?app=" + _appId
            + "&challenge=" + ChallengeOf(verifier)
            + "&state=" + state
            + "&redirect=" + Uri.EscapeDataString("http://127.0.0.1:" + port + "/connected")
            + (signUp ? "&mode=signup" : "")
            + (with == "google" || with == "apple" ? "&with=" + with : "");
        // Busy and Changed bracket the whole attempt; the finally block resets them on every exit,
        // including false returns and cancellation.
        Busy = true; Changed?.Invoke();
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(10));
            var answer = await WaitForAnswerAsync(listener, doneTitle, doneText, timeout.Token);
            // A missing or different state rejects a redirect that did not come from this attempt.
            if (answer == null || answer.GetValueOrDefault("state") != state) return false;
            var code = answer.GetValueOrDefault("code");
            if (string.IsNullOrEmpty(code)) return false;
            var body = new JsonObject
            {
                ["app"] = _appId, ["code"] = code, ["verifier"] = verifier, ["device"] = DeviceName(),
            };
            var json = await CallAsync(HttpMethod.Post, "/api/app/v1/auth/connect", body);
            var signedInToken = json?["token"]?.GetValue<string>();
            var profile = Profile.From(json?["profile"]);
            // The token is stored only once both parts are present, so a failed exchange leaves
            // the previous session as it was.
            if (signedInToken == null || profile == null) return false;
            Token = signedInToken;
            // The raw profile JSON is saved so the constructor can rebuild Profile on the next
            // launch.
            _settings.Set("profile", json!["profile"]!.ToJsonString());
            Profile = profile;
            return true;
        }
        catch (OperationCanceledException) { return false; }
        finally { listener.Stop(); Busy = false; Changed?.Invoke(); }
    }

    private static async Task<Dictionary<string, string>?> WaitForAnswerAsync(
        TcpListener listener, string doneTitle, string doneText, CancellationToken cancel)
    {
        // Keeps accepting connections until one targets /connected; others, such as a favicon
        // request, get a 404 and the loop waits again.
        while (!cancel.IsCancellationRequested)
        {
            TcpClient client;
            // Cancellation while waiting returns null. Cancellation while reading throws instead,
            // and that exception reaches SignInAsync's catch, which returns false.
            try { client = await listener.AcceptTcpClientAsync(cancel); }
            catch (OperationCanceledException) { return null; }
            try
            {
                using var stream = client.GetStream();
                // leaveOpen keeps the stream open for the response, and only the request line is
                // read.
                using var reader = new StreamReader(stream, Encoding.ASCII, false, -1, true);
                var request = await reader.ReadLineAsync(cancel) ?? "";
                // A request line like "GET /connected?code=c&state=s HTTP/1.1" puts the path and
                // query in parts[1].
                var parts = request.Split(' ');
                if (parts.Length < 2 || !parts[1].StartsWith("/connected", StringComparison.Ordinal))
                {
                    await WriteAsync(stream, "404 Not Found", "", cancel);
                    continue;
                }
                // The caller's title and text are HTML-encoded before going into the page.
                var page = "<!doctype html><meta charset=utf-8><title>" + WebUtility.HtmlEncode(doneTitle) + "</title>"
                    + "<body style=\"font:16px system-ui;background:#F4F1EA;color:#16181D;display:grid;place-items:center;height:90vh\">"
                    + $"<div><h1>{WebUtility.HtmlEncode(doneTitle)}</h1><p>{WebUtility.HtmlEncode(doneText)}</p></div>";
                await WriteAsync(stream, "200 OK", page, cancel);
                // Everything after the first '?', or empty when there is none.
                var query = parts[1].Contains('?') ? parts[1][(parts[1].IndexOf('?') + 1)..] : "";
                // Pairs without '=' are dropped and a repeated key keeps its first value. For
                // example "code=a%2Fb&state=s&code=z&x" gives code "a/b" and state "s".
                // UnescapeDataString leaves '+' as it is.
                return query.Split('&', StringSplitOptions.RemoveEmptyEntries)
                    .Select(p => p.Split('=', 2)).Where(p => p.Length == 2)
                    .GroupBy(p => Uri.UnescapeDataString(p[0])).ToDictionary(g => g.Key, g => Uri.UnescapeDataString(g.First()[1]));
            }
            finally { client.Dispose(); }
        }
        return null;
    }

    private static async Task WriteAsync(NetworkStream stream, string status, string html, CancellationToken cancel)
    {
        // Content-Length counts the UTF-8 bytes, not characters, and Connection: close tells the
        // browser no second request follows on this socket.
        var body = Encoding.UTF8.GetBytes(html);
        var head = Encoding.ASCII.GetBytes(
            $"HTTP/1.1 {status}\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: {body.Length}\r\n" +
            "Cache-Control: no-store\r\nConnection: close\r\n\r\n");
        await stream.WriteAsync(head, cancel);
        await stream.WriteAsync(body, cancel);
    }

    public async Task<IReadOnlySet<string>> ProvidersAsync()
    {
        var json = await CallAsync(HttpMethod.Get, "/api/app/v1/auth/providers", null);
        // Any failure yields the cached set from the last successful probe, and nothing is saved.
        if (json is not JsonObject status) return KnownProviders;
        // Only the two listed names survive, and each only when its value is JSON true; an empty
        // success body becomes an empty object and so stores an empty set.
        var known = new[] { "google", "apple" }
            .Where(p => (status[p] as JsonValue)?.TryGetValue<bool>(out var e) == true && e)
            .ToHashSet();
        _settings.Set("providers", string.Join(",", known));
        return known;
    }

    /// What the last probe answered, kept across launches, so an app opened
    /// with the network gone still draws the choices someone was offered.
    public IReadOnlySet<string> KnownProviders =>
        (_settings.Get("providers") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).ToHashSet();

    /// Password sign-in straight from the program. null on success; otherwise
    /// the server's error, "invalid" when it gives none, or "offline".
    public async Task<string?> SignInWithPasswordAsync(string email, string password)
    {
        Busy = true; Changed?.Invoke();
        try
        {
            // Password sign-in goes to the sign-in site, not to AppBase.
            using var request = new HttpRequestMessage(HttpMethod.Post, Site + "/api/app/v1/auth/password");
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            var body = new JsonObject
            {
                ["app"] = _appId, ["email"] = email.Trim(), ["password"] = password, ["device"] = DeviceName(),
            };
            request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
            using var response = await Http.SendAsync(request);
            var json = await response.Content.ReadAsStringAsync();
            // A non-JSON body, such as an HTML error page, throws JsonException and comes back as
            // "offline".
            var node = string.IsNullOrWhiteSpace(json) ? null : JsonNode.Parse(json);
            var token = (node?["token"] as JsonValue)?.TryGetValue<string>(out var t) == true ? t : null;
            var profile = Profile.From(node?["profile"]);
            // Success needs a success status, a string token of at least 20 characters and a
            // readable profile.
            if (response.IsSuccessStatusCode && token is { Length: >= 20 } && profile != null)
            {
                Token = token; _settings.Set("profile", node!["profile"]!.ToJsonString()); Profile = profile; return null;
            }
            return (node?["error"] as JsonValue)?.TryGetValue<string>(out var e) == true && e!.Length > 0
                ? e : "invalid";
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            return "offline";
        }
        finally { Busy = false; Changed?.Invoke(); }
    }

    /// <summary>
    /// Reads Token, so each check runs secret-tool.
    /// </summary>
    public bool SignedIn => Profile != null && Token != null;

    /// The app's own API calls under this sign-in. Returns the HTTP status
    /// (401 forgets the sign-in) and the parsed body; ApiBase overrides the
    /// app's host.
    public async Task<(int Status, JsonNode? Json)> AppApiAsync(
        HttpMethod method, string path, JsonObject? body = null,
        IReadOnlyDictionary<string, string>? headers = null)
    {
        var token = Token;
        // With no token the caller gets the same 401 a rejected token produces, without any
        // network call.
        if (token == null) return (401, null);
        try
        {
            using var request = new HttpRequestMessage(method, AppBase + "/api" + path);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            request.Headers.AcceptLanguage.Add(new StringWithQualityHeaderValue(L10n.Language));
            foreach (var (name, value) in headers ?? new Dictionary<string, string>())
                request.Headers.TryAddWithoutValidation(name, value);
            if (body != null)
                request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
            using var response = await Http.SendAsync(request);
            // A 401 ends the session through Forget, which raises Changed, before returning.
            if (response.StatusCode is HttpStatusCode.Unauthorized)
            {
                Forget();
                return (401, null);
            }
            var json = await response.Content.ReadAsStringAsync();
            // Other statuses, errors included, return with their parsed body; an empty body gives
            // null.
            return ((int)response.StatusCode,
                string.IsNullOrWhiteSpace(json) ? null : JsonNode.Parse(json));
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            // Status 0 marks a transport failure, a timeout or a body that is not JSON.
            return (0, null);
        }
    }

    public async Task RefreshAsync()
    {
        var token = Token;
        if (token == null) return;
        var json = await CallAsync(HttpMethod.Get, "/api/app/v1/me", null, token);
        // CallAsync turns a 401 into this marker; any other failure returns null and keeps the
        // cached profile.
        if (json?["error"]?.GetValue<string>() == "signedOut") { Forget(); return; }
        var profile = Profile.From(json?["profile"]);
        if (profile == null) return;
        _settings.Set("profile", json!["profile"]!.ToJsonString());
        Profile = profile;
        Changed?.Invoke();
    }

    public async Task SignOutAsync()
    {
        var token = Token;
        // The server's answer is ignored; the local session is forgotten either way.
        if (token != null) await CallAsync(HttpMethod.Post, "/api/app/v1/auth/sign-out", null, token);
        Forget();
    }

    private void Forget()
    {
        // Setting Token to null makes WriteToken clear both the keyring entry and the file.
        Token = null;
        _settings.Set("profile", null);
        Profile = null;
        Changed?.Invoke();
    }

    private static async Task<JsonNode?> CallAsync(HttpMethod method, string path, JsonObject? body, string? token = null)
    {
        try
        {
            using var request = new HttpRequestMessage(method, Site + path);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            if (token != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            if (body != null) request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
            using var response = await Http.SendAsync(request);
            // The signedOut marker is how RefreshAsync tells a rejected token from other failures.
            if (response.StatusCode is HttpStatusCode.Unauthorized) return new JsonObject { ["error"] = "signedOut" };
            if (!response.IsSuccessStatusCode) return null;
            var json = await response.Content.ReadAsStringAsync();
            // An empty success body becomes an empty object, so callers can tell success without
            // content from failure.
            return string.IsNullOrWhiteSpace(json) ? new JsonObject() : JsonNode.Parse(json);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        { return null; }
    }

    /// <summary>
    /// Lives in the settings folder, beside the stored values.
    /// </summary>
    private string TokenFile => Path.Combine(_settings.Folder, "token");

    /// The raw bytes of an authenticated GET, such as an image; no session or
    /// a failed request lands as null.
    public async Task<byte[]?> AppBytesAsync(string path)
    {
        var token = Token;
        // Unlike AppApiAsync, a 401 here returns null without forgetting the session.
        if (token == null) return null;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, AppBase + "/api" + path);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var response = await Http.SendAsync(request);
            return response.IsSuccessStatusCode ? await response.Content.ReadAsByteArrayAsync() : null;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { return null; }
    }

    /// An authenticated app API call with a body of the caller's own content,
    /// such as a PUT with a raw image. AppApiAsync is the JSON-body version of
    /// the same thing.
    public async Task<(int Status, JsonNode? Json)> AppUploadAsync(HttpMethod method, string path, HttpContent content)
    {
        var token = Token;
        if (token == null) return (401, null);
        try
        {
            // The caller's content is attached to the request, and disposing the request at the
            // end of the using also disposes it.
            using var request = new HttpRequestMessage(method, AppBase + "/api" + path) { Content = content };
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            request.Headers.AcceptLanguage.Add(new StringWithQualityHeaderValue(L10n.Language));
            using var response = await Http.SendAsync(request);
            // Same handling as AppApiAsync: a 401 forgets the sign-in before returning.
            if (response.StatusCode is HttpStatusCode.Unauthorized) { Forget(); return (401, null); }
            var json = await response.Content.ReadAsStringAsync();
            return ((int)response.StatusCode, string.IsNullOrWhiteSpace(json) ? null : JsonNode.Parse(json));
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        { return (0, null); }
    }

    /// <summary>
    /// ok is true only when secret-tool exited 0 within five seconds; a missing tool or any other
    /// exception returns null with ok false.
    /// </summary>
    private static string? RunSecretTool(string[] args, string? stdin, out bool ok)
    {
        ok = false;
        try
        {
            var psi = new ProcessStartInfo("secret-tool") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi);
            if (p == null) return null;
            if (stdin != null) p.StandardInput.Write(stdin);
            // Closing input lets the child see end of input even when nothing was written.
            p.StandardInput.Close();
            // Output is read while this waits, so a full pipe cannot block the child, and a child
            // that never exits cannot hold this past the wait.
            var output = p.StandardOutput.ReadToEndAsync();
            // A child still running after 5000 ms is killed and counted as failed.
            if (!p.WaitForExit(5000)) { p.Kill(); return null; }
            ok = p.ExitCode == 0;
            // The process has exited by this point, so the pending read finishes with the whole
            // output.
            return output.Result;
        }
        catch (Exception) { return null; }
    }
}
