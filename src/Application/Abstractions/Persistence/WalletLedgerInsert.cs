/*
 * The values for one wallet_transactions row: the account and its Battle.net account, the
 * direction and amount, the balance around the move, and why it was made.
 */
namespace EvdaNix.Api.Application.Abstractions.Persistence;

/// <summary>Input for a single insert into <c>wallet_transactions</c>.</summary>
public sealed class WalletLedgerInsert
{
    public int AccountId { get; init; }
    public int BattlenetAccountId { get; init; }
    /// <summary><c>"credit"</c> or <c>"debit"</c>.</summary>
    public string Direction { get; init; } = string.Empty;
    public int Amount { get; init; }
    public int BalanceBefore { get; init; }
    public int BalanceAfter { get; init; }
    public string Reason { get; init; } = string.Empty;
    public string Reference { get; init; } = string.Empty;
    public string Note { get; init; } = string.Empty;
}
