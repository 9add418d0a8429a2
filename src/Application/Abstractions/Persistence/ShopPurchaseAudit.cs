/*
 * Pairs a purchase's account, character and product with BalanceInitial and BalanceEnd, the
 * starting and ending balance figures.
 */
namespace EvdaNix.Api.Application.Abstractions.Persistence;

public sealed class ShopPurchaseAudit
{
    public int AccountId { get; init; }

    public int BattlenetAccountId { get; init; }

    public ulong CharacterGuid { get; init; }

    public int CharacterLevel { get; init; }

    public int ProductId { get; init; }

    public int BalanceInitial { get; init; }

    public int BalanceEnd { get; init; }

    public int CharacterRace { get; init; }

    public int CharacterFaction { get; init; }
}
