/*
 * Sign-in over HTTP: login, register, refresh and logout, each handed to the auth service with the
 * caller's address, and the Result turned into an ApiResponse envelope with a matching status.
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
/// Sessions: access and refresh tokens.
/// </summary>
[ApiController]
[AllowAnonymous]
[Route("api/auth")]
[Produces("application/json")]
[EnableRateLimiting(RateLimitPolicies.Write)]
public sealed class AuthController : ControllerBase
{
    private readonly IAuthService _auth;

    public AuthController(IAuthService auth) => _auth = auth;

    // account.last_ip holds an IPv4 address, so an IPv4 caller on a dual-stack socket is stored in its plain form.
    private string? Ip => HttpContext.Connection.RemoteIpAddress is { } ip
        ? (ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip).ToString()
        : null;

    /// <summary>Signs in with a name (or battlenet email) and password.</summary>
    [HttpPost("login")]
    [ProducesResponseType(typeof(ApiResponse<AuthResult>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse<AuthResult>), StatusCodes.Status401Unauthorized)]
    public async Task<IActionResult> Login([FromBody] LoginRequest request, CancellationToken ct) =>
        Map(await _auth.LoginAsync(request, Ip, ct).ConfigureAwait(false));

    /// <summary>Makes a new account and signs it in.</summary>
    [HttpPost("register")]
    [ProducesResponseType(typeof(ApiResponse<AuthResult>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse<AuthResult>), StatusCodes.Status409Conflict)]
    public async Task<IActionResult> Register([FromBody] RegisterRequest request, CancellationToken ct) =>
        Map(await _auth.RegisterAsync(request, Ip, ct).ConfigureAwait(false));

    /// <summary>Trades a refresh token for a new pair; the old one stops working.</summary>
    [HttpPost("refresh")]
    [ProducesResponseType(typeof(ApiResponse<AuthResult>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse<AuthResult>), StatusCodes.Status401Unauthorized)]
    public async Task<IActionResult> Refresh([FromBody] RefreshRequest request, CancellationToken ct) =>
        Map(await _auth.RefreshAsync(request.RefreshToken, Ip, ct).ConfigureAwait(false));

    /// <summary>Revokes the refresh token, when one is sent.</summary>
    [HttpPost("logout")]
    [ProducesResponseType(typeof(ApiResponse<bool>), StatusCodes.Status200OK)]
    public async Task<IActionResult> Logout([FromBody] RefreshRequest? request, CancellationToken ct) =>
        Map(await _auth.LogoutAsync(request?.RefreshToken, ct).ConfigureAwait(false));

    private IActionResult Map<T>(Result<T> r)
    {
        if (r.IsSuccess)
            return Ok(ApiResponse<T>.Ok(r.Value!));

        var status = r.Code switch
        {
            "AUTH_INVALID_CREDENTIALS" or "AUTH_REFRESH_INVALID" => StatusCodes.Status401Unauthorized,
            "AUTH_ACCOUNT_TAKEN" => StatusCodes.Status409Conflict,
            _ => StatusCodes.Status400BadRequest,
        };
        return StatusCode(status, ApiResponse<T>.Fail(status, r.Code ?? "AUTH_ERROR", r.Error ?? "Sign-in failed."));
    }
}
