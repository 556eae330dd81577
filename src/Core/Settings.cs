using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZaldaDex.Core;

/// <summary>Plain local settings, stored as JSON.</summary>
public sealed class Settings
{
    private readonly string file;
    private readonly JsonObject values;

    public Settings(string app)
    {
        // Create: on a new account with no ~/.local/share yet, the plain call gives "" and the
        // files would land in the working directory.
        Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolderOption.Create), "ZaldaDex", app);
        Directory.CreateDirectory(Folder);
        file = Path.Combine(Folder, "settings.json");
        try
        {
            // A file that is unreadable JSON starts empty; the next Set overwrites it.
            values = File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file))?.AsObject() ?? [] : [];
        }
        catch (JsonException)
        {
            values = [];
        }
    }

    public string Folder { get; }
    /// <summary>
    /// Throws if the stored value is not a string.
    /// </summary>
    public string? Get(string key) => values[key]?.GetValue<string>();

    public void Set(string key, string? value)
    {
        // Setting null removes the key, so Get returns null again afterwards.
        if (value is null) values.Remove(key); else values[key] = value;
        // Every change rewrites the whole file at once; there is no batching.
        File.WriteAllText(file, values.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>A stable id for this installation, created on first use.</summary>
    public string InstallId
    {
        get
        {
            var id = Get("installId");
            // The id is saved on first read, so later reads and runs return the same value.
            if (id is null)
            {
                id = Guid.NewGuid().ToString();
                Set("installId", id);
            }
            return id;
        }
    }
}
