/*
 * The signed-in account's panel under /api/account: the account, its dashboard and its characters
 * in one expansion. WalletController answers /api/account/transactions.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using EvdaNix.Api.Application.Abstractions.Services;
using EvdaNix.Api.Application.Common;
using EvdaNix.Api.Application.Constants;
using EvdaNix.Api.Application.Dto.Account;
using EvdaNix.Api.Application.Dto.Armory;
using EvdaNix.Api.Application.Dto.Auth;
using EvdaNix.Api.Infrastructure.Persistence;
using EvdaNix.Api.Presentation.Security;

namespace EvdaNix.Api.Presentation.Controllers;

/// <summary>
/// The signed-in account.
/// </summary>
[ApiController]
[Authorize]
[Route("api/account")]
[Produces("application/json")]
[EnableRateLimiting(RateLimitPolicies.PublicRead)]
public sealed class AccountController : AuthenticatedControllerBase
{
    private readonly IAuthService _auth;
    private readonly IDashboardService _dashboard;
    private readonly IArmoryService _armory;
    /// <summary>
    /// _factory is only read for its EnabledExpansions list, which lets Characters tell a known but
    /// disabled expansion apart before the armory is called.
    /// </summary>
    private readonly IExpansionConnectionFactory _factory;

    /// <summary>
    /// Program.cs registers the auth, dashboard and armory services per request scope and the
    /// connection factory once per process, so only _factory outlives a request.
    /// </summary>
    public AccountController(IAuthService auth, IDashboardService dashboard, IArmoryService armory, IExpansionConnectionFactory factory)
    {
        _auth = auth;
        _dashboard = dashboard;
        _armory = armory;
        _factory = factory;
    }

    /// <summary>The account the token was issued to.</summary>
    [HttpGet("me")]
    [ProducesResponseType(typeof(ApiResponse<AccountMeDto>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse<AccountMeDto>), StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(typeof(ApiResponse<AccountMeDto>), StatusCodes.Status404NotFound)]
    public async Task<IActionResult> Me(CancellationToken ct)
    {
        // TryGetAccountId builds the 401 envelope typed to AccountMeDto, so the reply matches the
        // documented body; failure is set whenever it returns false.
        if (!TryGetAccountId<AccountMeDto>(out var accountId, out var failure))
            return failure!;

        // Me does not go through Map: every failure from GetCurrentAsync becomes 404, with a
        // fallback code and message when the service leaves them null.
        var result = await _auth.GetCurrentAsync(accountId, ct).ConfigureAwait(false);
        return result.IsSuccess
            ? Ok(ApiResponse<AccountMeDto>.Ok(result.Value!))
            : StatusCode(StatusCodes.Status404NotFound, ApiResponse<AccountMeDto>.Fail(
                StatusCodes.Status404NotFound, result.Code ?? "ACCOUNT_NOT_FOUND", result.Error ?? "That account does not exist."));
    }

    /// <summary>The account panel: wallet, character counts and one row per expansion.</summary>
    [HttpGet("dashboard")]
    [ProducesResponseType(typeof(ApiResponse<DashboardDto>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse<DashboardDto>), StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(typeof(ApiResponse<DashboardDto>), StatusCodes.Status404NotFound)]
    public async Task<IActionResult> Dashboard(CancellationToken ct)
    {
        // The type argument matches this action's response, so a missing or non-positive account
        // id gives a 401 body typed as DashboardDto.
        if (!TryGetAccountId<DashboardDto>(out var accountId, out var failure))
            return failure!;

        // Dashboard failures go through Map, so ACCOUNT_NOT_FOUND gives 404 and any other code
        // gives 400.
        return Map(await _dashboard.GetAsync(accountId, ct).ConfigureAwait(false));
    }

    /// <summary>The account's characters in one expansion.</summary>
    [HttpGet("characters/{expansion}")]
    [ProducesResponseType(typeof(ApiResponse<IReadOnlyList<ArmoryCharacterBriefDto>>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse<IReadOnlyList<ArmoryCharacterBriefDto>>), StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(typeof(ApiResponse<IReadOnlyList<ArmoryCharacterBriefDto>>), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ApiResponse<IReadOnlyList<ArmoryCharacterBriefDto>>), StatusCodes.Status503ServiceUnavailable)]
    public async Task<IActionResult> Characters(string expansion, CancellationToken ct)
    {
        if (!TryGetAccountId<IReadOnlyList<ArmoryCharacterBriefDto>>(out var accountId, out var failure))
            return failure!;

        // The slug is parsed before the enabled check. An unknown word such as "classic" gives
        // EXPANSION_INVALID and 404 through Map, while a known slug with no database gives
        // EXPANSION_DISABLED and 503.
        if (!ExpansionKindExtensions.TryParseSlug(expansion, out var kind))
            return Map(Result.Fail<IReadOnlyList<ArmoryCharacterBriefDto>>("EXPANSION_INVALID",
                $"Unknown expansion '{expansion}'. Valid values: tbc, wotlk, cata, mop, legion."));
        if (!_factory.EnabledExpansions.Contains(kind))
            return Map(Result.Fail<IReadOnlyList<ArmoryCharacterBriefDto>>("EXPANSION_DISABLED",
                $"Expansion '{kind.ToUrlSlug()}' has no database configured on this server."));

        // By here the expansion is both valid and enabled, so the armory's own failure codes reach
        // Map, which gives 400 for any code other than the three it names.
        return Map(await _armory.GetAccountCharactersAsync(kind, accountId, ct).ConfigureAwait(false));
    }

    /// <summary>A failure is 404 for an unknown account or expansion, 503 for a disabled one, else 400.</summary>
    private IActionResult Map<T>(Result<T> r)
    {
        // A successful Result is taken to carry a value, and it is wrapped in the envelope as is.
        if (r.IsSuccess)
            return Ok(ApiResponse<T>.Ok(r.Value!));

        // For example, code "EXPANSION_DISABLED" gives 503, code "ACCOUNT_NOT_FOUND" gives 404,
        // and a null code falls to 400 and is sent as "ACCOUNT_ERROR".
        var status = r.Code switch
        {
            "ACCOUNT_NOT_FOUND" or "EXPANSION_INVALID" => StatusCodes.Status404NotFound,
            "EXPANSION_DISABLED" => StatusCodes.Status503ServiceUnavailable,
            _ => StatusCodes.Status400BadRequest,
        };
        // The chosen status is written both as the HTTP status and inside the envelope, so clients
        // can read it from either.
        return StatusCode(status, ApiResponse<T>.Fail(status, r.Code ?? "ACCOUNT_ERROR", r.Error ?? "The account could not be read."));
    }
}
