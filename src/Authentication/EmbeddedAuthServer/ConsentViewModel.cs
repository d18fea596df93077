/*
 * Holds what the consent page shows and posts: the client's display details, the redirect host,
 * the encrypted state, and the approve and cancel URLs.
 */
namespace Optimizely.Cms.Mcp.Tools.OptimizelyIdentity.Authentication.EmbeddedAuthServer;

internal sealed class ConsentViewModel
{
    public string ClientName { get; init; } = null!;
    public string? ClientUri { get; init; }
    public string RedirectUriHostname { get; init; } = null!;
    public bool IsLoopback { get; init; }
    public string EncryptedState { get; init; } = null!;
    public string ConsentPostUrl { get; init; } = null!;
    public string CancelUrl { get; init; } = null!;
    public string? ErrorMessage { get; init; }

    /// <summary>
    /// Check this first, because a model built by WithError leaves every other string null despite
    /// the null! defaults.
    /// </summary>
    public bool HasError => ErrorMessage is not null;

    /// <summary>
    /// Creates a minimal view model used only to render an error state
    /// when the consent context is unavailable (e.g., state decrypt failure).
    /// </summary>
    public static ConsentViewModel WithError(string message) =>
        new() { ErrorMessage = message };
}
