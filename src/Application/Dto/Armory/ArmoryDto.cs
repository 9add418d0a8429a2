/*
 * Shapes the armory API's replies: the feature flags one expansion supports, a character's list
 * entry and card parts, and a money amount split into coins. Every type is a carrier with
 * init-only properties. Most optional strings default to empty and lists to empty arrays, so
 * serialized output has no nulls there. The nullable members LastSeen, EarnedAt and the guild's
 * Level mark values that may be absent. The one piece of logic is ArmoryMoneyDto.FromCopper, which
 * turns a single copper total into its gold, silver and copper parts.
 */
using System.Collections.Generic;

namespace EvdaNix.Api.Application.Dto.Armory;

/// <summary>Per-expansion armory capability flags.</summary>
public sealed class ArmoryCapabilitiesDto
{
    /// <summary>
    /// Required, so an object initializer that omits Expansion or Core does not compile. Everything
    /// else falls back to defaults: a flag left out reads as false and a count as 0.
    /// </summary>
    public required string Expansion { get; init; }
    public required string Core { get; init; }
    public int GameBuild { get; init; }
    public int MaxLevel { get; init; }

    public bool Talents { get; init; }
    public bool TalentRanks { get; init; }
    public bool TalentsFromSpellbook { get; init; }
    public bool Glyphs { get; init; }
    /// <summary>
    /// Kept apart from the Glyphs flag. It stays 0 unless set, even when Glyphs is true.
    /// </summary>
    public int GlyphSlots { get; init; }
    public bool DualSpec { get; init; }
    public bool Specializations { get; init; }

    public bool Stats { get; init; }
    public bool Resilience { get; init; }

    public bool Achievements { get; init; }
    public bool AchievementProgress { get; init; }
    public bool Currencies { get; init; }
    public bool EquipmentSets { get; init; }

    public bool ArenaTeams { get; init; }
    public bool ArenaRatings { get; init; }
    public bool HonorPoints { get; init; }
    public bool HonorLevels { get; init; }

    public bool Artifacts { get; init; }
    public bool PvpTalents { get; init; }
    public bool Transmog { get; init; }
    public bool ItemUpgrades { get; init; }
    public bool Reforging { get; init; }
    public bool RealItemLevels { get; init; }

    public bool GuildLevels { get; init; }
    public bool GuildExperience { get; init; }

    /// <summary>Kind of talent identifier used.</summary>
    public string TalentIdKind { get; init; } = "talent";

    /// <summary>
    /// Defaults to a shared empty array, so callers can enumerate Tabs without a null check.
    /// </summary>
    public IReadOnlyList<string> Tabs { get; init; } = Array.Empty<string>();
}

/// <summary>A copper amount decomposed into gold / silver / copper.</summary>
public sealed class ArmoryMoneyDto
{
    public long TotalCopper { get; init; }
    public int Gold { get; init; }
    public int Silver { get; init; }
    public int Copper { get; init; }

    /// <summary>
    /// Builds the breakdown from one total: 100 copper make a silver and 10,000 a gold. Silver and
    /// copper therefore stay in 0..99, while gold takes the rest.
    /// </summary>
    public static ArmoryMoneyDto FromCopper(long copper)
    {
        // Negative totals are clamped to zero, so the result is all zeros rather than negative
        // coin parts. TotalCopper then reports 0 as well, not the input.
        if (copper < 0)
        {
            copper = 0;
        }

        // Example: 1,234,567 copper gives Gold 123, Silver 45 (4,567 / 100) and Copper 67, with
        // TotalCopper keeping the full 1,234,567.
        return new ArmoryMoneyDto
        {
            TotalCopper = copper,
            Gold = (int)(copper / 10_000),
            Silver = (int)((copper % 10_000) / 100),
            Copper = (int)(copper % 100),
        };
    }
}

/// <summary>A character's active specialization.</summary>
public sealed class ArmorySpecDto
{
    public int ActiveGroup { get; init; }
    public int GroupCount { get; init; }
    public int SpecializationId { get; init; }
    public string SpecializationName { get; init; } = string.Empty;
    public string Role { get; init; } = string.Empty;
    public int TalentTreeId { get; init; }

    /// <summary>Loot specialization override.</summary>
    public int LootSpecializationId { get; init; }
}

/// <summary>One character in a list: search results, name lookups and ranking rows.</summary>
public sealed class ArmoryCharacterBriefDto
{
    public required string Expansion { get; init; }
    /// <summary>
    /// Guid here is an unsigned 64-bit number, not System.Guid. It is required along with Expansion
    /// and Name.
    /// </summary>
    public required ulong Guid { get; init; }
    public required string Name { get; init; }
    public int Level { get; init; }
    public int RaceId { get; init; }
    public string Race { get; init; } = string.Empty;
    public int ClassId { get; init; }
    public string Class { get; init; } = string.Empty;
    public string ClassColor { get; init; } = string.Empty;
    public int Gender { get; init; }
    public string Faction { get; init; } = string.Empty;
    public int GuildId { get; init; }
    public string GuildName { get; init; } = string.Empty;
    public int TotalKills { get; init; }
    public bool Online { get; init; }
    /// <summary>
    /// Null when no last-seen time is known. Online is a separate flag and does not depend on it.
    /// </summary>
    public DateTimeOffset? LastSeen { get; init; }
}

/// <summary>The character's guild on the character card.</summary>
public sealed class ArmoryGuildBriefDto
{
    public int Id { get; init; }
    public string Name { get; init; } = string.Empty;
    /// <summary>
    /// Nullable, unlike the other guild members, so a missing level comes out as null rather than
    /// 0.
    /// </summary>
    public int? Level { get; init; }
    public int Rank { get; init; }
    public string RankName { get; init; } = string.Empty;
}

/// <summary>Where the character logged out.</summary>
public sealed class ArmoryLocationDto
{
    public int MapId { get; init; }
    public string MapName { get; init; } = string.Empty;
    public int ZoneId { get; init; }
    public string ZoneName { get; init; } = string.Empty;
    public float X { get; init; }
    public float Y { get; init; }
    public float Z { get; init; }
}

/// <summary>The character's looks, as the model viewer takes them.</summary>
public sealed class ArmoryAppearanceDto
{
    public int Skin { get; init; }
    public int Face { get; init; }
    public int HairStyle { get; init; }
    public int HairColor { get; init; }
    public int FacialStyle { get; init; }
    public int Tattoo { get; init; }
    public int Horn { get; init; }
    public int Blindfold { get; init; }
}

/// <summary>One glyph in a talent group; Slot is -1 where the storage has no slot.</summary>
public sealed class ArmoryGlyphDto
{
    public int Group { get; init; }
    public int Slot { get; init; }
    public int GlyphId { get; init; }
}

/// <summary>One earned achievement.</summary>
public sealed class ArmoryAchievementDto
{
    public int Id { get; init; }
    public string Title { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public int Points { get; init; }
    public int Category { get; init; }
    /// <summary>
    /// Null when no earned time is set.
    /// </summary>
    public DateTimeOffset? EarnedAt { get; init; }
}

/// <summary>One skill line with its category.</summary>
public sealed class ArmorySkillDto
{
    public int SkillId { get; init; }
    public string Name { get; init; } = string.Empty;
    public int Value { get; init; }
    public int Max { get; init; }
    public string Category { get; init; } = string.Empty;
}
