/*
 * Manages points balances and payment orders. Wallet rows and ledger pages are keyed by account
 * id, while balance reads, debits and credits use the battlenet account id. Callers must therefore
 * hold both ids. A payment order is inserted first, found later by its authority string, and
 * settled through a call that succeeds only once.
 */
using EvdaNix.Api.Application.Common;

namespace EvdaNix.Api.Application.Abstractions.Persistence;

public interface IWalletRepository
{
    /// <summary>Returns the stored balance/donation row, or null when the account has never transacted.</summary>
    Task<WalletRecord?> GetWalletAsync(int accountId, CancellationToken ct = default);

    /// <summary>Returns the authoritative balance from <c>battlenet_accounts</c> (null when unknown).</summary>
    Task<int?> GetBalanceAsync(int battlenetAccountId, CancellationToken ct = default);

    /// <summary>Atomically debits the shared balance and returns the balance left. Null when balance is insufficient.</summary>
    Task<int?> TryDebitAsync(int battlenetAccountId, int amount, CancellationToken ct = default);

    /// <summary>Atomically credits the shared balance and returns the balance left, or null when refused; optionally adds to donation_points.</summary>
    Task<int?> CreditAsync(int battlenetAccountId, int amount, bool countAsDonation, CancellationToken ct = default);

    /// <summary>Appends a ledger row and returns its generated id.</summary>
    Task<long> InsertTransactionAsync(WalletLedgerInsert entry, CancellationToken ct = default);

    /// <summary>
    /// Ledger pages for one account id, read back as a PagedResult.
    /// </summary>
    Task<PagedResult<WalletLedgerRecord>> GetTransactionsAsync(
        int accountId,
        PageRequest page,
        CancellationToken ct = default);

    /// <summary>
    /// An order must be stored before its callback arrives, because the callback locates it only
    /// through GetOrderByAuthorityAsync.
    /// </summary>
    Task InsertOrderAsync(PaymentOrderInsert order, CancellationToken ct = default);
    /// <summary>
    /// Returns null when no order carries this authority string.
    /// </summary>
    Task<PaymentOrderRecord?> GetOrderByAuthorityAsync(string authority, CancellationToken ct = default);

    /// <summary>Marks an order settled exactly once. False when it was already settled (idempotent callback).</summary>
    Task<bool> TrySettleOrderAsync(Guid orderId, string status, string? refId, string? cardPan, CancellationToken ct = default);
}
