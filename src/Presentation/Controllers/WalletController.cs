/*
 * Serves the signed-in account's wallet balance and its paged transaction ledger from
 * IWalletService, wrapping each result in an ApiResponse envelope. Every action first resolves the
 * account id through the base class and returns the base class's failure response if that fails.
 * The class-level Authorize covers all routes, including the absolute one. Failures map to a
 * status through Status, which recognises only a missing wallet.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using EvdaNix.Api.Application.Abstractions.Services;
using EvdaNix.Api.Application.Common;
using EvdaNix.Api.Application.Dto.Shop;

namespace EvdaNix.Api.Presentation.Controllers;

/// <summary>
/// The signed-in account's Points balance and the ledger of changes to it.
/// No expansion is routed by or accepted.
/// </summary>
[ApiController]
[Authorize]
[Route("api/wallet")]
[Produces("application/json")]
public sealed class WalletController : AuthenticatedControllerBase
{
    /// <summary>
    /// Wallet service injected through the constructor; the controller keeps no other state.
    /// </summary>
    private readonly IWalletService _wallets;

    public WalletController(IWalletService wallets)
    {
        _wallets = wallets;
    }

    /// <summary>The balance a purchase must fit in.</summary>
    [HttpGet]
    [ProducesResponseType(typeof(ApiResponse<WalletDto>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse<WalletDto>), StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(typeof(ApiResponse<WalletDto>), StatusCodes.Status409Conflict)]
    public async Task<IActionResult> Get(CancellationToken ct)
    {
        // Get takes no account parameter, so the balance read is always that of the session's
        // account.
        if (!TryGetAccountId<WalletDto>(out var accountId, out var failure))
        {
            return failure!;
        }

        var result = await _wallets.GetAsync(accountId, ct).ConfigureAwait(false);

        // One status value serves both the HTTP response and the envelope. SHOP_WALLET_MISSING
        // yields 409; any other code, including null, yields 400, with ERROR substituted for a
        // null code.
        return result.IsSuccess
            ? Ok(ApiResponse<WalletDto>.Ok(result.Value!))
            : StatusCode(Status(result.Code), ApiResponse<WalletDto>.Fail(Status(result.Code), result.Code ?? "ERROR", result.Error ?? "The wallet could not be read."));
    }

    /// <summary>The credits and debits made to the balance.</summary>
    [HttpGet("transactions")]
    [ProducesResponseType(typeof(ApiResponse<PagedResult<WalletTransactionDto>>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse<PagedResult<WalletTransactionDto>>), StatusCodes.Status401Unauthorized)]
    public Task<IActionResult> Transactions(
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 25,
        CancellationToken ct = default)
    {
        // Both ledger routes go through ReadLedgerAsync, so their behaviour cannot drift apart.
        return ReadLedgerAsync(page, pageSize, ct);
    }

    /// <summary>
    /// The same ledger under `/api/account`. One implementation, two routes.
    /// </summary>
    [HttpGet("/api/account/transactions")]
    [ProducesResponseType(typeof(ApiResponse<PagedResult<WalletTransactionDto>>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse<PagedResult<WalletTransactionDto>>), StatusCodes.Status401Unauthorized)]
    public Task<IActionResult> AccountTransactions(
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 25,
        CancellationToken ct = default)
    {
        // The leading slash makes this route template absolute, so it is not prefixed with
        // api/wallet. The action still inherits Authorize from the class.
        return ReadLedgerAsync(page, pageSize, ct);
    }

    private async Task<IActionResult> ReadLedgerAsync(int page, int pageSize, CancellationToken ct)
    {
        if (!TryGetAccountId<PagedResult<WalletTransactionDto>>(out var accountId, out var failure))
        {
            return failure!;
        }

        // Page and pageSize are forwarded unchecked; with no query string the request is page 1 of
        // 25.
        var result = await _wallets.GetTransactionsAsync(accountId, new PageRequest
        {
            Page = page,
            PageSize = pageSize,
        }, ct).ConfigureAwait(false);

        return result.IsSuccess
            ? Ok(ApiResponse<PagedResult<WalletTransactionDto>>.Ok(result.Value!))
            : StatusCode(Status(result.Code), ApiResponse<PagedResult<WalletTransactionDto>>.Fail(Status(result.Code), result.Code ?? "ERROR", result.Error ?? "The ledger could not be read."));
    }

    /// <summary>
    /// Only one code is recognised here, so any other failure code the wallet service returns
    /// surfaces as 400.
    /// </summary>
    private static int Status(string? code) =>
        code == "SHOP_WALLET_MISSING" ? StatusCodes.Status409Conflict : StatusCodes.Status400BadRequest;
}
