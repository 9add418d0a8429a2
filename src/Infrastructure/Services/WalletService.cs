/*
 * Reads and moves a player's token balance by game account id. Each operation first loads the
 * wallet record to find its BattlenetAccountId, which keys the balance change. Each balance change
 * then writes a ledger row through WriteLedgerAsync and returns a WalletMovement with the before
 * and after balances and the ledger id. Debits depend on the repository's conditional
 * TryDebitAsync. A null result from the repository's credit is reported as an overflow.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using EvdaNix.Api.Application.Abstractions.Persistence;
using EvdaNix.Api.Application.Abstractions.Services;
using EvdaNix.Api.Application.Common;
using EvdaNix.Api.Application.Configuration;
using EvdaNix.Api.Application.Dto.Shop;

namespace EvdaNix.Api.Infrastructure.Services;

/// <summary>
/// Application service over <see cref="IWalletRepository"/>. It works in the player's
/// game <b>account</b> id and resolves it to the Battle.net account that holds the wallet.
/// </summary>
public sealed class WalletService(
    IWalletRepository wallet,
    IOptions<EvdaNixOptions> options,
    ILogger<WalletService> log) : IWalletService
{
    private readonly IWalletRepository _wallet = wallet;
    private readonly EvdaNixOptions _options = options.Value;
    private readonly ILogger<WalletService> _log = log;

    public async Task<Result<WalletDto>> GetAsync(int accountId, CancellationToken ct = default)
    {
        // Ids of zero or below are rejected without a database call.
        if (accountId <= 0)
        {
            return Result.Fail<WalletDto>("SHOP_WALLET_MISSING", "No account was identified.");
        }

        WalletRecord? wallet = await _wallet.GetWalletAsync(accountId, ct);
        if (wallet is null)
        {
            return Result.Fail<WalletDto>("SHOP_WALLET_MISSING",
                "This game account is not linked to a Battle.net account, so it has no wallet.");
        }

        return Result.Ok(Map(wallet));
    }

    public async Task<Result<PagedResult<WalletTransactionDto>>> GetTransactionsAsync(
        int accountId, PageRequest page, CancellationToken ct = default)
    {
        if (accountId <= 0)
        {
            return Result.Fail<PagedResult<WalletTransactionDto>>("SHOP_WALLET_MISSING", "No account was identified.");
        }

        // Paging values and the total come back from the repository unchanged; only the rows are
        // mapped to DTOs.
        PagedResult<WalletLedgerRecord> rows = await _wallet.GetTransactionsAsync(accountId, page, ct);
        return Result.Ok(new PagedResult<WalletTransactionDto>
        {
            Page = rows.Page,
            PageSize = rows.PageSize,
            Total = rows.Total,
            Items = rows.Items.Select(r => new WalletTransactionDto
            {
                Id = r.Id,
                Direction = r.Direction,
                Amount = r.Amount,
                BalanceBefore = r.BalanceBefore,
                BalanceAfter = r.BalanceAfter,
                Reason = r.Reason,
                Reference = r.Reference,
                Note = r.Note,
                CreatedAt = r.CreatedAt,
            }).ToArray(),
        });
    }

    public async Task<Result<WalletMovement>> DebitAsync(int accountId, int amount, string reason,
        string reference, string note, CancellationToken ct = default)
    {
        // Zero or negative amounts are refused here, so the ledger only ever records positive
        // amounts with a direction.
        if (amount <= 0)
        {
            return Result.Fail<WalletMovement>("SHOP_AMOUNT_INVALID", "Amount must be positive.");
        }

        WalletRecord? wallet = await _wallet.GetWalletAsync(accountId, ct);
        if (wallet is null)
        {
            return Result.Fail<WalletMovement>("SHOP_WALLET_MISSING",
                "This game account is not linked to a Battle.net account, so it has no wallet.");
        }

        // Checked here for a friendly message; TryDebitAsync re-checks atomically, because the
        // two can no longer be trusted apart a moment later.
        if (wallet.Balance < amount)
        {
            return Result.Fail<WalletMovement>("SHOP_INSUFFICIENT_FUNDS",
                $"Balance is {wallet.Balance} but {amount} is needed.");
        }

        // The balance change is keyed by BattlenetAccountId, not the game account id the caller
        // passed.
        int? debited = await _wallet.TryDebitAsync(wallet.BattlenetAccountId, amount, ct);
        if (debited is null)
        {
            return Result.Fail<WalletMovement>("SHOP_INSUFFICIENT_FUNDS",
                "The balance changed while the purchase was being processed. Nothing was charged.");
        }

        // The after value is the balance the debit left, and before is derived from it: a debit of
        // 20 that leaves 30 is recorded as 50 to 30.
        int after = debited.Value;
        int before = after + amount;
        long transactionId = await WriteLedgerAsync(wallet, "debit", amount,
            before, after, reason, reference, note, ct);

        return Result.Ok(new WalletMovement(accountId, wallet.BattlenetAccountId,
            amount, before, after, transactionId));
    }

    public async Task<Result<WalletMovement>> CreditAsync(int accountId, int amount, string reason,
        string reference, string note, bool countAsDonation, CancellationToken ct = default)
    {
        if (amount <= 0)
        {
            return Result.Fail<WalletMovement>("SHOP_AMOUNT_INVALID", "Amount must be positive.");
        }

        WalletRecord? wallet = await _wallet.GetWalletAsync(accountId, ct);
        if (wallet is null)
        {
            return Result.Fail<WalletMovement>("SHOP_WALLET_MISSING",
                "This game account is not linked to a Battle.net account, so it has no wallet.");
        }

        // Here, null from the repository is reported as the balance being unable to hold the
        // extra amount.
        int? added = await _wallet.CreditAsync(wallet.BattlenetAccountId, amount, countAsDonation, ct);
        if (added is null)
        {
            return Result.Fail<WalletMovement>("SHOP_BALANCE_OVERFLOW",
                "The balance cannot hold that much. Contact support.");
        }

        // As with debits, before is derived from the balance the credit left: 25 credited leaving
        // 55 is recorded as 30 to 55.
        int after = added.Value;
        int before = after - amount;
        long transactionId = await WriteLedgerAsync(wallet, "credit", amount,
            before, after, reason, reference, note, ct);

        return Result.Ok(new WalletMovement(accountId, wallet.BattlenetAccountId,
            amount, before, after, transactionId));
    }

    /// <summary>
    /// Ledger failure never rolls back the balance change: the balance is the truth, the row
    /// is history. It is logged loudly so a broken ledger is visible rather than silent.
    /// </summary>
    private async Task<long> WriteLedgerAsync(WalletRecord wallet, string direction, int amount,
        int before, int after, string reason, string reference, string note, CancellationToken ct)
    {
        try
        {
            return await _wallet.InsertTransactionAsync(new WalletLedgerInsert
            {
                AccountId = wallet.AccountId,
                BattlenetAccountId = wallet.BattlenetAccountId,
                Direction = direction,
                Amount = amount,
                BalanceBefore = before,
                BalanceAfter = after,
                Reason = reason,
                Reference = reference,
                Note = note,
            }, ct);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Wallet ledger write failed for account {Account}: {Direction} {Amount} ({Reason}).",
                wallet.AccountId, direction, amount, reason);
            // On failure the movement still succeeds, but carries transaction id 0.
            return 0;
        }
    }

    /// <summary>
    /// TomanPerToken is copied straight from configuration, without the 1000 fallback TopUpService
    /// applies when the value is zero or less.
    /// </summary>
    private WalletDto Map(WalletRecord r) => new()
    {
        AccountId = r.AccountId,
        BattlenetAccountId = r.BattlenetAccountId,
        Email = r.Email,
        Balance = r.Balance,
        Karma = r.Karma,
        Donated = r.Donated,
        Currency = _options.Shop.Currency,
        TomanPerToken = _options.Shop.TomanPerToken,
    };
}
