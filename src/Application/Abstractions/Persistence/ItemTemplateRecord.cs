/*
 * Holds one item template row as init-only properties, filled once in an object initializer and
 * read by whatever builds the item browser and tooltip. Scalars default to zero, strings to empty,
 * and the stat, spell and socket lists to empty arrays. Two computed flags classify the item from
 * ClassId alone.
 */
using EvdaNix.Api.Application.Constants;

namespace EvdaNix.Api.Application.Abstractions.Persistence;

/// <summary>
/// Full <c>item_template</c> row, shaped for the item browser and tooltip.
/// </summary>
public sealed class ItemTemplateRecord
{
    /// <summary>
    /// Expansion and Entry are required, so an object initializer that leaves either out does not
    /// compile; the other properties fall back to their defaults.
    /// </summary>
    public required ExpansionKind Expansion { get; init; }
    public required int Entry { get; init; }

    public int ClassId { get; init; }
    public int SubclassId { get; init; }
    public int DisplayId { get; init; }

    /// <summary>
    /// Name and Description start as empty strings, so an unset value reads as empty rather than
    /// null.
    /// </summary>
    public string Name { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;

    public int Quality { get; init; }
    public long Flags { get; init; }
    public int InventoryType { get; init; }
    public int Bonding { get; init; }
    public int Material { get; init; }
    public int Sheath { get; init; }

    public int BuyCount { get; init; }
    public long BuyPrice { get; init; }
    public long SellPrice { get; init; }

    public int MaxCount { get; init; }
    public int Stackable { get; init; }
    public int ContainerSlots { get; init; }

    public int AllowableClass { get; init; }
    public int AllowableRace { get; init; }

    public int ItemLevel { get; init; }
    public int RequiredLevel { get; init; }
    public int RequiredSkill { get; init; }
    public int RequiredSkillRank { get; init; }
    public int RequiredSpell { get; init; }
    public int RequiredReputationFaction { get; init; }
    public int RequiredReputationRank { get; init; }

    /// <summary>
    /// StatsCount is stored on its own, and nothing in this class ties it to the length of Stats.
    /// </summary>
    public int StatsCount { get; init; }
    /// <summary>
    /// Defaulting to an empty array lets callers enumerate Stats without a null check when no stats
    /// were assigned.
    /// </summary>
    public IReadOnlyList<ItemStatEntry> Stats { get; init; } = Array.Empty<ItemStatEntry>();

    public bool CombatStatsAvailable { get; init; }
    public int Armor { get; init; }
    public int Block { get; init; }
    public int HolyRes { get; init; }
    public int FireRes { get; init; }
    public int NatureRes { get; init; }
    public int FrostRes { get; init; }
    public int ShadowRes { get; init; }
    public int ArcaneRes { get; init; }

    public float DamageMin { get; init; }
    public float DamageMax { get; init; }
    public int DamageType { get; init; }
    public int Delay { get; init; }
    public float RangedModRange { get; init; }
    public float ArmorDamageModifier { get; init; }

    /// <summary>
    /// Spells starts as an empty array too, so an item built without spells yields zero entries.
    /// </summary>
    public IReadOnlyList<ItemSpellEntry> Spells { get; init; } = Array.Empty<ItemSpellEntry>();

    public int SocketBonus { get; init; }
    public int GemProperties { get; init; }
    /// <summary>
    /// Sockets starts as an empty array, so an item with no sockets simply has an empty list.
    /// </summary>
    public IReadOnlyList<ItemSocketEntry> Sockets { get; init; } = Array.Empty<ItemSocketEntry>();

    public int PageText { get; init; }
    public int LanguageId { get; init; }
    public int PageMaterial { get; init; }
    public int StartQuest { get; init; }
    public int LockId { get; init; }
    public int RandomProperty { get; init; }
    public int RandomSuffix { get; init; }

    public int ItemSet { get; init; }
    public int MaxDurability { get; init; }
    public int Area { get; init; }
    public int MapId { get; init; }
    public int BagFamily { get; init; }
    public int TotemCategory { get; init; }

    /// <summary>True for a Weapon item (class 2).</summary>
    public bool IsWeapon => ClassId == 2;

    /// <summary>True for an Armor item (class 4).</summary>
    public bool IsArmor => ClassId == 4;
}
