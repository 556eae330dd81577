/*
 * Turns a user JSON object into a Profile, keeping the language only when it is supported, mapping
 * other themes to "automatic" and keeping only https avatars. It also derives initials and a first
 * name for display.
 */
using System.Text.Json.Nodes;

namespace ZaldaDex.Core;

/// <summary>A signed-in user's profile.</summary>
public sealed record Profile(int Id, string Name, string Email, string? Language, string? Theme, string? AvatarUrl)
{
    /// <summary>Initials for the avatar fallback.</summary>
    public string Initials
    {
        get
        {
            // Example: "Ana-Maria Pop" splits into Ana, Maria and Pop, and the first two give
            // "AM".
            var initials = string.Concat(Name.Split([' ', '-'], StringSplitOptions.RemoveEmptyEntries)
                .Take(2).Select(p => char.ToUpperInvariant(p[0])));
            // The name is empty only when it holds nothing but spaces and hyphens.
            return initials.Length > 0 ? initials : "?";
        }
    }

    /// <summary>
    /// This splits on spaces only, so "Ana-Maria Pop" gives "Ana-Maria".
    /// </summary>
    public string FirstName => Name.Split(' ')[0];

    /// <summary>Parses a user object. Unknown languages are dropped, unknown themes become
    /// "automatic", and only https avatars are kept.</summary>
    public static Profile? From(JsonNode? json)
    {
        if (json?["name"]?.GetValue<string>() is not { } name || string.IsNullOrWhiteSpace(name)) return null;
        var language = json?["language"]?.GetValue<string>();
        var theme = json?["theme"]?.GetValue<string>();
        var avatar = json?["avatarUrl"]?.GetValue<string>();
        // A missing id becomes 0 and a missing email becomes empty.
        return new Profile(
            json?["id"]?.GetValue<int>() ?? 0, name, json?["email"]?.GetValue<string>() ?? "",
            language is "en" or "de" or "ro" or "hu" or "it" or "es" ? language : null,
            theme is "light" or "dark" ? theme : "automatic",
            avatar is not null && avatar.StartsWith("https://", StringComparison.Ordinal) ? avatar : null);
    }
}
