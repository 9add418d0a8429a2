/*
 * Serves read-only realm data over HTTP by handing each request to the realm service and turning
 * the Result it returns into an ApiResponse envelope with a matching status code. Every action
 * awaits one service call and passes the result through Map. Map chooses the status from the
 * result's error code through StatusFor. Only the expansion lookup does any checking of its own:
 * it rejects an unknown slug before the service is called. The class keeps no state apart from the
 * injected service.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using EvdaNix.Api.Application.Abstractions.Services;
using EvdaNix.Api.Application.Common;
using EvdaNix.Api.Application.Constants;
using EvdaNix.Api.Application.Dto.Realm;

namespace EvdaNix.Api.Presentation.Controllers;

/// <summary>
/// Realms and their status.
/// </summary>
[ApiController]
[AllowAnonymous]
[Route("api/realms")]
[Produces("application/json")]
[EnableRateLimiting("public-read")]
public sealed class RealmController : ControllerBase
{
    private readonly IRealmService _realms;

    public RealmController(IRealmService realms) => _realms = realms;

    /// <summary>Every realm, optionally with hidden ones and online counts.</summary>
    [HttpGet]
    [HttpGet("/api/armory/realms")]
    [ProducesResponseType(typeof(ApiResponse<RealmListDto>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse<RealmListDto>), StatusCodes.Status503ServiceUnavailable)]
    public async Task<IActionResult> All(
        [FromQuery] bool includeHidden = false,
        [FromQuery] bool includeCounts = true,
        CancellationToken ct = default)
    {
        // Both flags come from the query string and go to the service unchanged. With no query at
        // all, hidden realms are left out and online counts are asked for. The absolute route with
        // the leading slash ignores the controller prefix, so the same action also answers at
        // api/armory/realms.
        var result = await _realms.GetAllAsync(includeHidden, includeCounts, ct).ConfigureAwait(false);
        return Map(result);
    }

    /// <summary>Which realms answer right now.</summary>
    [HttpGet("status")]
    [ProducesResponseType(typeof(ApiResponse<IReadOnlyList<RealmStatusDto>>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse<IReadOnlyList<RealmStatusDto>>), StatusCodes.Status503ServiceUnavailable)]
    public async Task<IActionResult> Status([FromQuery] bool probeWorldServer = true, CancellationToken ct = default)
    {
        // probeWorldServer defaults to true, so a plain call asks the service to probe. Callers
        // must send false explicitly to turn the probe off.
        var result = await _realms.GetStatusAsync(probeWorldServer, ct).ConfigureAwait(false);
        return Map(result);
    }

    /// <summary>One realm by its id.</summary>
    [HttpGet("{id:int}")]
    [ProducesResponseType(typeof(ApiResponse<RealmDto>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse<RealmDto>), StatusCodes.Status404NotFound)]
    public async Task<IActionResult> ById(int id, CancellationToken ct)
    {
        // Because of the int route constraint, a segment such as "abc" never binds here. That
        // request matches no action instead of failing inside this method.
        var result = await _realms.GetByIdAsync(id, ct).ConfigureAwait(false);
        return Map(result);
    }

    /// <summary>The status of one realm by its id.</summary>
    [HttpGet("{id:int}/status")]
    [ProducesResponseType(typeof(ApiResponse<RealmStatusDto>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse<RealmStatusDto>), StatusCodes.Status404NotFound)]
    public async Task<IActionResult> StatusById(
        int id, [FromQuery] bool probeWorldServer = true, CancellationToken ct = default)
    {
        var result = await _realms.GetStatusByIdAsync(id, probeWorldServer, ct).ConfigureAwait(false);
        return Map(result);
    }

    /// <summary>The realm for an expansion.</summary>
    [HttpGet("expansion/{expansion}")]
    [HttpGet("/api/armory/{expansion}/realms")]
    [ProducesResponseType(typeof(ApiResponse<RealmDto>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse<RealmDto>), StatusCodes.Status404NotFound)]
    public async Task<IActionResult> ByExpansion(string expansion, CancellationToken ct)
    {
        // An unknown slug returns 404 with EXPANSION_UNKNOWN, and the service is never reached.
        // RankingController answers the same input with 400 and EXPANSION_INVALID.
        if (!ExpansionKindExtensions.TryParseSlug(expansion, out var kind))
            return StatusCode(StatusCodes.Status404NotFound,
                ApiResponse<RealmDto>.Fail(StatusCodes.Status404NotFound, "EXPANSION_UNKNOWN",
                    $"'{expansion}' is not a known realm. Use tbc, wotlk, cata, mop or legion."));

        var result = await _realms.GetByExpansionAsync(kind, ct).ConfigureAwait(false);
        return Map(result);
    }

    /// <summary>One realm by its name.</summary>
    [HttpGet("name/{name}")]
    [ProducesResponseType(typeof(ApiResponse<RealmDto>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse<RealmDto>), StatusCodes.Status404NotFound)]
    public async Task<IActionResult> ByName(string name, CancellationToken ct)
    {
        // The name is passed exactly as it appears in the route segment. No trimming or case
        // change happens here.
        var result = await _realms.FindByNameAsync(name, ct).ConfigureAwait(false);
        return Map(result);
    }

    /// <summary>
    /// A success returns 200 with Value. A failure keeps the service's Code and Error where they
    /// are present. If Code is null, StatusFor gives 400 and the body carries REALM_ERROR. If Error
    /// is null, the fixed message is used instead.
    /// </summary>
    private IActionResult Map<T>(Result<T> r)
    {
        if (r.IsSuccess)
            return Ok(ApiResponse<T>.Ok(r.Value!));

        var status = StatusFor(r.Code);
        return StatusCode(status, ApiResponse<T>.Fail(status, r.Code ?? "REALM_ERROR",
            r.Error ?? "The realm list could not be read."));
    }

    /// <summary>
    /// Example: REALM_AUTH_UNREACHABLE gives 503. Any code not listed here, and a null code, gives
    /// 400.
    /// </summary>
    private static int StatusFor(string? code) => code switch
    {
        "REALM_NOT_FOUND"
            or "EXPANSION_UNKNOWN" => StatusCodes.Status404NotFound,
        "REALM_AUTH_UNREACHABLE" => StatusCodes.Status503ServiceUnavailable,
        _ => StatusCodes.Status400BadRequest,
    };
}
