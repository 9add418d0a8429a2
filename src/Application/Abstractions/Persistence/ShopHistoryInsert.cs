/*
 * Carries the values for one shop history entry: buyer account, BattlenetAccountId and character
 * details, the product, item and count, plus Token, Karma, Status and Bonus.
 */
namespace EvdaNix.Api.Application.Abstractions.Persistence;

public sealed class ShopHistoryInsert
{
    public int RealmId { get; init; }

    public int AccountId { get; init; }

    public int BattlenetAccountId { get; init; }

    public ulong CharacterGuid { get; init; }

    public int CharacterLevel { get; init; }

    /// <summary>
    /// GuildName and Bonus default to empty strings, never null, unless set explicitly to null.
    /// </summary>
    public string GuildName { get; init; } = string.Empty;

    public int ItemEntry { get; init; }

    public int ProductId { get; init; }

    public int Count { get; init; }

    public int Token { get; init; }

    public int Karma { get; init; }

    public int Status { get; init; }

    public string Bonus { get; init; } = string.Empty;
}
