// A stand-in for the maker's servers: the sign-in site, the app's own API and the release and
// usage endpoint, in one program that keeps everything in memory. Not the real service.
//
//     dotnet run --project stubs/Server -- PORT [--accounts FILE] [--releases FILE]
//
// It listens on 127.0.0.1:PORT only. The accounts come from accounts.json beside it, or FILE;
// the releases it offers from the JSON array in the file after --releases, or none.
using Stub;

var port = int.Parse(args[0]);
string? Option(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;

var builder = WebApplication.CreateSlimBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
app.Urls.Add($"http://127.0.0.1:{port}");

var people = new People(Option("--accounts") ?? Path.Combine(AppContext.BaseDirectory, "accounts.json"));
// One request at a time, so the in-memory state needs no other locking.
var gate = new SemaphoreSlim(1);
app.Use(async (context, next) =>
{
    await gate.WaitAsync();
    try { await next(); }
    finally { gate.Release(); }
});
// The app's API answers only to a live bearer token; sign-in, the release endpoint and the test
// hooks don't need one.
app.Use(async (context, next) =>
{
    var path = context.Request.Path.Value ?? "";
    if (path.StartsWith("/api/") && !path.StartsWith("/api/app/v1/auth/") && !path.StartsWith("/api/_native")
        && people.ByToken(context) is null)
    {
        context.Response.StatusCode = 401;
        await context.Response.WriteAsJsonAsync(new { error = "signedOut" });
        return;
    }
    await next();
});

SignIn.Map(app, people);
var api = AppApi.Group(app, people);
AppApi.Map(api, people, Journal.State);
Journal.Map(api, people);
Releases.Map(app, Option("--releases"));
app.Run();
