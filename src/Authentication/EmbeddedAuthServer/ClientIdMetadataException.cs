/*
 * Exception carrying a message and an optional inner exception for client ID metadata errors.
 */
namespace Optimizely.Cms.Mcp.Tools.OptimizelyIdentity.Authentication.EmbeddedAuthServer;

internal sealed class ClientIdMetadataException : Exception
{
    public ClientIdMetadataException(string message)
        : base(message)
    {
    }

    public ClientIdMetadataException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
