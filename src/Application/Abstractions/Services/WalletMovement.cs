/*
 * Immutable record of one balance change with before and after balances and ledger id.
 */
namespace EvdaNix.Api.Application.Abstractions.Services;

public sealed record WalletMovement(
    int AccountId,
    int BattlenetAccountId,
    int Amount,
    int BalanceBefore,
    int BalanceAfter,
    long LedgerId);
