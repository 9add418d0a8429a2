/*
 * What each expansion's characters database holds: which tables exist and how some columns are
 * named, so the readers build SQL that names only what that build has. One fixed instance per
 * expansion; For picks it, Ordered lists the expansions and FromGameBuild maps a client build
 * from the realm list to its expansion. An empty column name means the build has no such column.
 */
namespace EvdaNix.Api.Application.Constants;

public sealed class ExpansionSchema
{
    /// <summary>Default core label, shown when the settings name none.</summary>
    public string Core { get; private init; } = string.Empty;
    /// <summary>The client build the schema describes.</summary>
    public int GameBuild { get; private init; }
    public int MaxLevel { get; private init; }

    // ----- characters
    /// <summary>`playerBytes` / `playerBytes2` hold the packed appearance.</summary>
    public bool HasPlayerBytes { get; private init; }
    /// <summary>Eight appearance columns, `skin` to `blindfold`, instead of the packed ones.</summary>
    public bool HasDiscreteAppearance { get; private init; }
    /// <summary>Name of the active talent group column.</summary>
    public string ActiveSpecColumn { get; private init; } = string.Empty;
    public bool HasSpecCountColumn { get; private init; }
    public bool HasSpecializationColumn { get; private init; }
    /// <summary>Name of the loot specialization column.</summary>
    public string LootSpecColumn { get; private init; } = string.Empty;
    public bool HasTalentTreeColumn { get; private init; }
    /// <summary>`arenaPoints` and the total/today/yesterday honor point columns.</summary>
    public bool HasArenaPoints { get; private init; }
    /// <summary>`honor_rank_points`, `honor_standing` and `killPoints`.</summary>
    public bool HasHonorLevelColumns { get; private init; }
    /// <summary>A cached achievement point total in `achievementPoint`.</summary>
    public bool HasAchievementPointColumn { get; private init; }
    public bool HasLastLoginColumn { get; private init; }
    public bool HasCreatedTimeColumn { get; private init; }
    /// <summary>The character-select position in `slot`.</summary>
    public bool HasSlotColumn { get; private init; }
    /// <summary>Powers as `powerMana` .. `powerHappiness` rather than `power1`..N.</summary>
    public bool CharacterPowerNamed { get; private init; }
    /// <summary>A scalar `mana` column beside the numbered powers.</summary>
    public bool HasManaColumn { get; private init; }
    /// <summary>How many `power1`..N columns the numbered layout has.</summary>
    public int CharacterPowerColumns { get; private init; }

    // ----- talents, glyphs, stats
    public bool HasCharacterTalent { get; private init; }
    /// <summary>The talent id column of `character_talent`; "spell" when it stores spell ids.</summary>
    public string TalentColumn { get; private init; } = string.Empty;
    /// <summary>`character_talent.current_rank` exists.</summary>
    public bool TalentHasRank { get; private init; }
    public bool HasCharacterGlyphs { get; private init; }
    public GlyphStorage GlyphLayout { get; private init; }
    /// <summary>`glyph1`..N in the column layout.</summary>
    public int GlyphColumnCount { get; private init; }
    public bool HasPvpTalents { get; private init; }
    public bool HasCharacterStats { get; private init; }
    /// <summary>`maxpower1`..N in `character_stats`.</summary>
    public int StatsPowerColumns { get; private init; }
    public bool StatsHasResilience { get; private init; }

    // ----- achievements, currencies, equipment sets, PvP, artifacts
    public bool HasCharacterAchievement { get; private init; }
    public bool HasAchievementProgress { get; private init; }
    public bool AchievementProgressHasCompleted { get; private init; }
    public bool HasCharacterCurrency { get; private init; }
    /// <summary>Name of the weekly count column of `character_currency`.</summary>
    public string CurrencyWeekColumn { get; private init; } = string.Empty;
    /// <summary>Name of the season count column of `character_currency`.</summary>
    public string CurrencySeasonColumn { get; private init; } = string.Empty;
    public bool CurrencyHasFlags { get; private init; }
    public bool HasEquipmentSets { get; private init; }
    /// <summary>`character_equipmentsets.AssignedSpecIndex` exists.</summary>
    public bool EquipmentSetHasSpecIndex { get; private init; }
    /// <summary>The `character_honor` table of honor and prestige levels.</summary>
    public bool HasHonorTable { get; private init; }
    public bool HasArenaTeams { get; private init; }
    /// <summary>`arena_team` stores rating and game counts; otherwise they come from the members.</summary>
    public bool ArenaTeamHasRating { get; private init; }
    public bool HasArtifacts { get; private init; }

    // ----- items
    public bool ItemInstanceHasItemLevel { get; private init; }
    public bool ItemInstanceHasBonusList { get; private init; }
    public bool ItemInstanceHasTransmog { get; private init; }
    public bool ItemInstanceHasReforge { get; private init; }
    public bool ItemInstanceHasUpgrade { get; private init; }
    /// <summary>Transmog kept in tables of its own rather than on the item.</summary>
    public bool HasTransmogTables { get; private init; }

    // ----- guilds
    public bool GuildHasLevel { get; private init; }
    public bool GuildHasExperience { get; private init; }
    /// <summary>The guild key column of `guild_member` and `guild_rank`.</summary>
    public string GuildIdColumn { get; private init; } = "guildid";
    /// <summary>Per-member achievement point column of `guild_member`.</summary>
    public string GuildMemberAchievementColumn { get; private init; } = string.Empty;

    private static readonly ExpansionSchema Tbc = new()
    {
        Core = "TBC 2.4.3", GameBuild = 8606, MaxLevel = 70,
        HasPlayerBytes = true, CharacterPowerColumns = 5, HasArenaPoints = true,
        HasArenaTeams = true,
    };

    private static readonly ExpansionSchema Wotlk = new()
    {
        Core = "WotLK 3.3.5a", GameBuild = 12340, MaxLevel = 80,
        HasPlayerBytes = true, ActiveSpecColumn = "activeSpec", HasSpecCountColumn = true,
        CharacterPowerColumns = 7, HasArenaPoints = true,
        HasCharacterTalent = true, TalentColumn = "talent_id", TalentHasRank = true,
        HasCharacterGlyphs = true, GlyphLayout = GlyphStorage.RowPerSlot,
        HasCharacterStats = true, StatsPowerColumns = 7, StatsHasResilience = true,
        HasCharacterAchievement = true, HasAchievementProgress = true, HasEquipmentSets = true,
        HasArenaTeams = true,
    };

    private static readonly ExpansionSchema Cata = new()
    {
        Core = "Cataclysm 4.3.4", GameBuild = 15595, MaxLevel = 85,
        HasPlayerBytes = true, ActiveSpecColumn = "activespec", HasSpecCountColumn = true,
        HasTalentTreeColumn = true, HasSlotColumn = true, CharacterPowerColumns = 5,
        HasCharacterTalent = true, TalentColumn = "spell",
        HasCharacterGlyphs = true, GlyphLayout = GlyphStorage.Columns, GlyphColumnCount = 9,
        HasCharacterStats = true, StatsPowerColumns = 5, StatsHasResilience = true,
        HasCharacterAchievement = true, HasAchievementProgress = true,
        HasCharacterCurrency = true, CurrencyWeekColumn = "week_count", HasEquipmentSets = true,
        HasArenaTeams = true, ArenaTeamHasRating = true,
        ItemInstanceHasTransmog = true, ItemInstanceHasReforge = true,
        GuildHasLevel = true, GuildHasExperience = true,
    };

    private static readonly ExpansionSchema Mop = new()
    {
        Core = "MoP 5.4.8", GameBuild = 18414, MaxLevel = 90,
        HasPlayerBytes = true, ActiveSpecColumn = "activespec", HasSpecCountColumn = true,
        HasSpecializationColumn = true, LootSpecColumn = "lootSpecId", HasSlotColumn = true,
        CharacterPowerColumns = 5,
        HasCharacterTalent = true, TalentColumn = "spell",
        HasCharacterGlyphs = true, GlyphLayout = GlyphStorage.Columns, GlyphColumnCount = 6,
        HasCharacterStats = true, StatsPowerColumns = 5, StatsHasResilience = true,
        HasCharacterAchievement = true, HasAchievementProgress = true,
        HasCharacterCurrency = true, CurrencyWeekColumn = "week_count",
        CurrencySeasonColumn = "season_total", CurrencyHasFlags = true, HasEquipmentSets = true,
        ItemInstanceHasTransmog = true, ItemInstanceHasReforge = true, ItemInstanceHasUpgrade = true,
        GuildHasLevel = true, GuildHasExperience = true,
    };

    private static readonly ExpansionSchema Legion = new()
    {
        Core = "Legion 7.3.5", GameBuild = 26972, MaxLevel = 110,
        HasDiscreteAppearance = true, ActiveSpecColumn = "activeTalentGroup",
        HasSpecializationColumn = true, LootSpecColumn = "lootSpecId", HasSlotColumn = true,
        CharacterPowerColumns = 6,
        HasCharacterTalent = true, TalentColumn = "talentId",
        HasCharacterGlyphs = true, GlyphLayout = GlyphStorage.RowPerGlyph, HasPvpTalents = true,
        HasCharacterStats = true, StatsPowerColumns = 6,
        HasCharacterAchievement = true, HasAchievementProgress = true,
        HasCharacterCurrency = true, CurrencyWeekColumn = "WeeklyQuantity",
        CurrencySeasonColumn = "TrackedQuantity", CurrencyHasFlags = true,
        HasEquipmentSets = true, EquipmentSetHasSpecIndex = true, HasHonorTable = true,
        HasArtifacts = true,
        ItemInstanceHasItemLevel = true, ItemInstanceHasBonusList = true,
        ItemInstanceHasTransmog = true, HasTransmogTables = true,
    };

    /// <summary>The expansions, oldest first.</summary>
    public static IReadOnlyList<ExpansionKind> Ordered { get; } =
        [ExpansionKind.TBC, ExpansionKind.WOTLK, ExpansionKind.CATA, ExpansionKind.MOP, ExpansionKind.LEGION];

    private ExpansionSchema()
    {
    }

    public static ExpansionSchema For(ExpansionKind kind) => kind switch
    {
        ExpansionKind.TBC => Tbc,
        ExpansionKind.WOTLK => Wotlk,
        ExpansionKind.CATA => Cata,
        ExpansionKind.MOP => Mop,
        ExpansionKind.LEGION => Legion,
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null),
    };

    /// <summary>
    /// The expansion of a client build, by the released builds of each major version: 2.0.1 to
    /// 2.4.3, 3.0.2 to 3.3.5a, 4.0.1 to 4.3.4, 5.0.4 to 5.4.8 and 7.0.3 to 7.3.5. Any other build,
    /// 0 included, gives null.
    /// </summary>
    public static ExpansionKind? FromGameBuild(int build) => build switch
    {
        >= 6180 and <= 8606 => ExpansionKind.TBC,
        >= 9056 and <= 12340 => ExpansionKind.WOTLK,
        >= 13164 and <= 15595 => ExpansionKind.CATA,
        >= 16016 and <= 18414 => ExpansionKind.MOP,
        >= 22248 and <= 26972 => ExpansionKind.LEGION,
        _ => null,
    };
}
