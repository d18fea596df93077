/*
 * Serves the admin session screen as a REST store that only CMS administrators can reach, and
 * checks the antiforgery token automatically. Get returns either per-client summaries or one page
 * of sessions. Delete revokes a single session. RevokeClient and RevokeUser revoke tokens in bulk.
 * Every action goes to the injected OAuth state store, and missing input or a missing session
 * comes back as a localized error status.
 */
using System.Net;

using EPiServer.Framework.Localization;
using EPiServer.Shell.Services.Rest;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

using Optimizely.Cms.Mcp.Tools.OptimizelyIdentity.Authentication.EmbeddedAuthServer;

namespace Optimizely.Cms.Mcp.Tools.OptimizelyIdentity.Admin;

[Authorize(Policy = "episerver:cmsadmin")]
[AutoValidateAntiforgeryToken]
[RestStore("mcpsessions")]
internal sealed class McpSessionStore : RestControllerBase
{
  private const string LocalizationRoot = "/opaltools/sessions/errors/";
  private const int DefaultPageSize = 50;
  private const int MaxPageSize = 200;
  private readonly IOAuthStateStore _stateStore;
  private readonly LocalizationService _localization;

  public McpSessionStore(IOAuthStateStore stateStore, LocalizationService localization)
  {
    _stateStore = stateStore;
    _localization = localization;
  }

  public async Task<RestResultBase> Get(string? query, string? field, ItemRange range, string? view = null, CancellationToken cancellationToken = default)
  {
    // The "clients" view ignores the query, the field and the range, and returns every client
    // summary without paging.
    if (string.Equals(view, "clients", StringComparison.OrdinalIgnoreCase))
    {
      var clientSummaries = await _stateStore.ListClientSummariesAsync(cancellationToken);
      return Rest(clientSummaries);
    }

    var skip = range?.Start ?? 0;
    // An unset, zero or too-large length falls back to 50. For example, a request for 500 gives
    // 50, while a request for 120 keeps 120.
    var take = range?.Length is > 0 and <= MaxPageSize ? (int)range.Length : DefaultPageSize;
    if (skip < 0)
    {
      skip = 0;
    }

    var (entries, total) = await _stateStore.ListSessionsPagedAsync(query, field, skip, take, cancellationToken);
    var sessions = entries.Select(ToSessionDto).ToArray();

    // End is inclusive. With skip 100 and 50 sessions, the range is 100 to 149. An empty page
    // gives End = skip − 1.
    return new RestResult {
      Data = sessions,
      Range = new ItemRange {
        Start = skip,
        End = skip + sessions.Length - 1,
        Total = total
      }
    };
  }

  public async Task<RestResultBase> Delete(string id, CancellationToken cancellationToken)
  {
    var revoked = await _stateStore.RevokeBySessionIdAsync(id, cancellationToken);
    // False from the store is reported as 404 Not Found.
    if (!revoked)
    {
      return new RestStatusCodeResult(
        HttpStatusCode.NotFound,
        _localization.GetString($"{LocalizationRoot}sessionnotfound", "Session not found."));
    }

    return new RestStatusCodeResult(HttpStatusCode.NoContent);
  }

  public async Task<RestResultBase> RevokeClient([FromBody] RevokeClientEntity entity, CancellationToken cancellationToken)
  {
    // A null body and a blank ClientId both give 400 Bad Request, and nothing is revoked.
    if (string.IsNullOrWhiteSpace(entity?.ClientId))
    {
      return new RestStatusCodeResult(
        HttpStatusCode.BadRequest,
        _localization.GetString($"{LocalizationRoot}clientidrequired", "Client ID is required."));
    }

    await _stateStore.RevokeClientTokensAsync(entity.ClientId, cancellationToken);
    return new RestStatusCodeResult(HttpStatusCode.NoContent);
  }

  public async Task<RestResultBase> RevokeUser([FromBody] RevokeUserEntity entity, CancellationToken cancellationToken)
  {
    if (string.IsNullOrWhiteSpace(entity?.SubjectId))
    {
      return new RestStatusCodeResult(
        HttpStatusCode.BadRequest,
        _localization.GetString($"{LocalizationRoot}subjectidrequired", "Subject ID is required."));
    }

    await _stateStore.RevokeUserTokensAsync(entity.SubjectId, cancellationToken);
    return new RestStatusCodeResult(HttpStatusCode.NoContent);
  }

  /// <summary>
  /// When a session has no client name, its client ID is used so the list always shows something.
  /// </summary>
  private static SessionDto ToSessionDto(RefreshTokenEntry entry) => new() {
    SessionId = entry.SessionId,
    SubjectId = entry.SubjectId,
    Username = entry.Username,
    ClientId = entry.ClientId,
    ClientName = entry.ClientName ?? entry.ClientId,
    CreatedAt = entry.CreatedAt,
    ExpiresAt = entry.ExpiresAt
  };
}
