/*
 * Turns a principal's claims into a JSON array of type and value pairs and rebuilds a principal
 * from that text.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Security.Principal;
using System.Text.Json;

namespace Optimizely.Cms.Mcp.Tools.OptimizelyIdentity.Authentication.EmbeddedAuthServer.Internal;

/// <summary>
/// Serializes and deserializes a <see cref="ClaimsPrincipal"/> to/from JSON.
/// </summary>
internal static class ClaimsSerializer
{
    private sealed class ClaimEntry
    {
        public string? Type { get; set; }
        public string? Value { get; set; }
    }

    public static string Serialize(ClaimsPrincipal principal)
    {
        // Only Type and Value are kept, so claims from several identities come back inside one
        // identity.
        var entries = principal.Claims
            .Select(c => new ClaimEntry { Type = c.Type, Value = c.Value })
            .ToList();
        return JsonSerializer.Serialize(entries);
    }

    public static ClaimsPrincipal Deserialize(string json)
    {
        // A JSON null literal yields an empty claim list instead of a null reference.
        var entries = JsonSerializer.Deserialize<List<ClaimEntry>>(json) ?? [];
        var claims = entries
            .Select(e => new Claim(e.Type!, e.Value!));
        // The non-empty authentication type makes the rebuilt identity report IsAuthenticated as
        // true.
        return new ClaimsPrincipal(new ClaimsIdentity(claims, "RefreshToken"));
    }
}
