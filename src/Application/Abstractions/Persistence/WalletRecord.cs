namespace EvdaNix.Api.Application.Abstractions.Persistence;

/// <summary>
/// Snapshot of an account's storefront "wallet" in coins.
/// </summary>
public sealed record WalletRecord(
    int AccountId,
    int BattlenetAccountId,
    string Email,
    int Balance,
    int Karma,
    int Donated,
    bool Active);

/// <summary>
/// One row of the credit ledger.
/// </summary>
public sealed record WalletLedgerRecord(
    long Id,
    string Direction,
    int Amount,
    int BalanceBefore,
    int BalanceAfter,
    string Reason,
    string Reference,
    string Note,
    DateTimeOffset? CreatedAt);
