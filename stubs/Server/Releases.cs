// A stand-in for the maker's release and usage endpoint: the release list comes from a file the
// try names, and usage events are kept in memory and printed. Not the real service.
using System.Text.Json.Nodes;

namespace Stub;

public static class Releases
{
    public static void Map(WebApplication app, string? file)
    {
        var events = new List<JsonNode>();

        // Read at each request, so a try can change the file while the stand-in runs.
        app.MapGet("/api/_native", (string? platform, string? lang) =>
            Results.Json(new JsonObject { ["releases"] = file is null ? new JsonArray() : JsonNode.Parse(File.ReadAllText(file)) }));

        app.MapPost("/api/_native/events", async (HttpRequest request) =>
        {
            var body = await JsonNode.ParseAsync(request.Body);
            if (body is null) return Results.BadRequest();
            events.Add(body);
            Console.WriteLine($"event {body["event"]}: {body.ToJsonString()}");
            return Results.Json(new { ok = true });
        });

        app.MapGet("/_test/events", () => Results.Json(new JsonArray([.. events.Select(e => e.DeepClone())])));
    }
}
