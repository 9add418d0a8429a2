/*
 * The signed-in account's panel under /api/account. WalletController answers
 * /api/account/transactions.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using EvdaNix.Api.Application.Abstractions.Services;
using EvdaNix.Api.Application.Common;
using EvdaNix.Api.Application.Dto.Auth;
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

    public AccountController(IAuthService auth) => _auth = auth;

    /// <summary>The account the token was issued to.</summary>
    [HttpGet("me")]
    [ProducesResponseType(typeof(ApiResponse<AccountMeDto>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse<AccountMeDto>), StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(typeof(ApiResponse<AccountMeDto>), StatusCodes.Status404NotFound)]
    public async Task<IActionResult> Me(CancellationToken ct)
    {
        if (!TryGetAccountId<AccountMeDto>(out var accountId, out var failure))
            return failure!;

        var result = await _auth.GetCurrentAsync(accountId, ct).ConfigureAwait(false);
        return result.IsSuccess
            ? Ok(ApiResponse<AccountMeDto>.Ok(result.Value!))
            : StatusCode(StatusCodes.Status404NotFound, ApiResponse<AccountMeDto>.Fail(
                StatusCodes.Status404NotFound, result.Code ?? "ACCOUNT_NOT_FOUND", result.Error ?? "That account does not exist."));
    }
}
