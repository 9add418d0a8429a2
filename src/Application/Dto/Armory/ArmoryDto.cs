using System.Collections.Generic;

namespace EvdaNix.Api.Application.Dto.Armory;

/// <summary>Per-expansion armory capability flags.</summary>
public sealed class ArmoryCapabilitiesDto
{
    public required string Expansion { get; init; }
    public required string Core { get; init; }
    public int GameBuild { get; init; }
    public int MaxLevel { get; init; }

    public bool Talents { get; init; }
    public bool TalentRanks { get; init; }
    public bool TalentsFromSpellbook { get; init; }
    public bool Glyphs { get; init; }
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

    public IReadOnlyList<string> Tabs { get; init; } = Array.Empty<string>();
}

/// <summary>A copper amount decomposed into gold / silver / copper.</summary>
public sealed class ArmoryMoneyDto
{
    public long TotalCopper { get; init; }
    public int Gold { get; init; }
    public int Silver { get; init; }
    public int Copper { get; init; }

    public static ArmoryMoneyDto FromCopper(long copper)
    {
        if (copper < 0)
        {
            copper = 0;
        }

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
