/*
 * Holds one equipped item's persisted state: the object initializer must set Slot, ItemGuid and
 * ItemEntry, while the other members default to zero, null or empty.
 */
namespace EvdaNix.Api.Application.Abstractions.Persistence;

/// <summary>
/// One equipped item of a character.
/// </summary>
public sealed class CharacterEquipmentSlot
{
    public required int Slot { get; init; }
    public required ulong ItemGuid { get; init; }
    public required int ItemEntry { get; init; }
    public int Count { get; init; }
    public int Durability { get; init; }
    public int RandomPropertyId { get; init; }
    public long Flags { get; init; }
    public int PermanentEnchantId { get; init; }
    public int? ItemLevelOverride { get; init; }
    public int? TransmogItemEntry { get; init; }
    public int? UpgradeId { get; init; }
    public int? ReforgeId { get; init; }
    /// <summary>
    /// Both enchant lists default to empty collections rather than null, so readers can enumerate
    /// them without a null check.
    /// </summary>
    public IReadOnlyList<int> SocketEnchantIds { get; init; } = [];
    public IReadOnlyList<int> AllEnchantIds { get; init; } = [];
    public string BonusListIds { get; init; } = string.Empty;
}
