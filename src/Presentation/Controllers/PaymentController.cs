/*
 * Handles wallet top-ups for signed-in players by forwarding requests to a top-up service and
 * turning its results into HTTP responses. Initiate and Verify take the same path: resolve the
 * account from the session, overwrite the request's AccountId with it, call the service, then map
 * the Result through ToResult and StatusFor. The Status action is open to anonymous callers and
 * only reads the service's IsEnabled flag. The class-level write rate-limit policy is not
 * overridden anywhere, so it applies to all three actions, Status included.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using EvdaNix.Api.Application.Abstractions.Services;
using EvdaNix.Api.Application.Common;
using EvdaNix.Api.Application.Dto.Shop;

namespace EvdaNix.Api.Presentation.Controllers;

/// <summary>
/// Internet-payment endpoints for wallet top-ups.
///
/// <para>The flow is authority-paced: <c>initiate</c> starts a top-up and returns
/// the URI the browser must be sent to; the gateway then sends the player back
/// to <c>verify</c>. Both calls are POSTs because both create or settle state.</para>
///
/// <para>Policies: <c>write</c> keeps trial spam out of the gateway. The gateway
/// may drift; the response shapes below must not.</para>
/// </summary>
[ApiController]
[Authorize]
[Route("api/payment")]
[Produces("application/json")]
[EnableRateLimiting("write")]
public sealed class PaymentController : AuthenticatedControllerBase
{
    /// <summary>
    /// Every action goes through this service. The controller itself only stamps the account onto
    /// requests and maps results to responses.
    /// </summary>
    private readonly ITopUpService _topUps;

    public PaymentController(ITopUpService topUps)
        => _topUps = topUps;

    /// <summary>Starts a top-up and returns the gateway's pay-page URI.</summary>
    [HttpPost("initiate")]
    [ProducesResponseType(typeof(ApiResponse<TopUpStartedDto>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse<TopUpStartedDto>), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ApiResponse<TopUpStartedDto>), StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(typeof(ApiResponse<TopUpStartedDto>), StatusCodes.Status502BadGateway)]
    [ProducesResponseType(typeof(ApiResponse<TopUpStartedDto>), StatusCodes.Status503ServiceUnavailable)]
    public async Task<IActionResult> Initiate(
        [FromBody] TopUpRequest req,
        CancellationToken ct)
    {
        // When TryGetAccountId fails, the result it supplied through unauthorized is returned
        // unchanged and the service is never called. The null-forgiving operator relies on that
        // result being set whenever the call returns false.
        if (!TryGetAccountId<TopUpStartedDto>(out var accountId, out var unauthorized))
            return unauthorized!;

        // Stamp the session onto the request. A client-supplied AccountId is
        // ignored: a forged one cannot be used to fund someone else's wallet.
        req.AccountId = accountId;

        // StartAsync receives the same request object, so the AccountId assignment above must stay
        // before this call.
        var result = await _topUps.StartAsync(req, ct).ConfigureAwait(false);
        return ToResult(result);
    }

    /// <summary>Settles a gateway callback for a top-up.</summary>
    [HttpPost("verify")]
    [ProducesResponseType(typeof(ApiResponse<TopUpResultDto>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse<TopUpResultDto>), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ApiResponse<TopUpResultDto>), StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(typeof(ApiResponse<TopUpResultDto>), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ApiResponse<TopUpResultDto>), StatusCodes.Status409Conflict)]
    public async Task<IActionResult> Verify(
        [FromBody] TopUpVerifyRequest req,
        CancellationToken ct)
    {
        if (!TryGetAccountId<TopUpResultDto>(out var accountId, out var unauthorized))
            return unauthorized!;

        // Same rule as Initiate: the session decides which wallet is credited.
        req.AccountId = accountId;

        // Like StartAsync, VerifyAsync sees the session's account and never a client-supplied one.
        var result = await _topUps.VerifyAsync(req, ct).ConfigureAwait(false);
        return ToResult(result);
    }

    /// <summary>Whether the gateway is configured, for the shop to hide its button.</summary>
    [HttpGet("status")]
    [AllowAnonymous]
    [ProducesResponseType(typeof(ApiResponse<PaymentStatusDto>), StatusCodes.Status200OK)]
    public IActionResult Status()
        => Ok(ApiResponse<PaymentStatusDto>.Ok(new PaymentStatusDto { Enabled = _topUps.IsEnabled }));

    /// <summary>Status code for a failed <see cref="Result{T}"/>, by its stable code.</summary>
    private IActionResult ToResult<T>(Result<T> r)
    {
        // Success always yields 200 with the value inside the envelope. Only failed results go on
        // to the status table.
        if (r.IsSuccess)
            return Ok(ApiResponse<T>.Ok(r.Value!));

        // Two codes share 409, so a client must tell an already-settled order from a missing
        // wallet by the code in the body, not by the status.
        var status = StatusFor(r.Code);
        // A null code falls to the default arm of StatusFor and is sent as 400 with code ERROR,
        // and a null message gets the generic wording. For example, a result with code
        // SHOP_ORDER_NOT_FOUND becomes a 404 whose body still carries that code.
        return StatusCode(status, ApiResponse<T>.Fail(status, r.Code ?? "ERROR", r.Error ?? "The payment could not be processed."));
    }

    /// <summary>
    /// Stable Result codes -> HTTP status. Anything unrecognised is a validation
    /// failure; the wording stays free to change, the shape of this table must not.
    /// </summary>
    private static int StatusFor(string? code) => code switch
    {
        "SHOP_GATEWAY_DISABLED"      => StatusCodes.Status503ServiceUnavailable,
        "SHOP_GATEWAY_ERROR"         => StatusCodes.Status502BadGateway,
        "SHOP_ORDER_NOT_FOUND"       => StatusCodes.Status404NotFound,
        "SHOP_ORDER_ALREADY_SETTLED" => StatusCodes.Status409Conflict,
        "SHOP_WALLET_MISSING"        => StatusCodes.Status409Conflict,
        _                            => StatusCodes.Status400BadRequest,
    };
}

/// <summary>Whether internet payment is configured (and so the button is usable).</summary>
public sealed class PaymentStatusDto
{
    /// <summary>
    /// Because Enabled is required and init-only, every construction must set it in its
    /// initializer, as Status does from IsEnabled, and it cannot change afterwards.
    /// </summary>
    public required bool Enabled { get; init; }
}
