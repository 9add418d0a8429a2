/*
 * Maps rows from eight client data tables onto the shared record types, using the column indices
 * of this layout. In several tables these differ from the MOP and WOTLK sets, such as Spell names
 * at 131 versus 136, or the Faction description at 36. Each schema pairs a FileName with a
 * ProjectTyped that reads fixed zero-based columns with 0 or empty-string fallbacks. Record
 * properties with no column in this layout are set to a constant 0. Achievement is the only schema
 * here that overrides Required, and the Talent schema derives its rank count through a CountRanks
 * helper over the five spell columns.
 */
using EvdaNix.Api.Application.Abstractions.Dbc;
using EvdaNix.Api.Application.Abstractions.Dbc.Records;
using EvdaNix.Api.Infrastructure.Dbc.Engine;

namespace EvdaNix.Api.Infrastructure.Dbc.Schemas.TBC;

public sealed class TbcFactionSchema : DbcSchemaBase<FactionRecord>
{
    public override string FileName => "Faction.dbc";
    /// <summary>
    /// Name is read from 19 and Description from 36. The columns between them are not projected.
    /// </summary>
    public override FactionRecord ProjectTyped(DbcRecord raw) => new()
    {
        Id                 = raw.GetInt32OrDefault(0,  0),
        ReputationIndex    = raw.GetInt32OrDefault(1,  0),
        ReputationRaceMask = raw.GetInt32OrDefault(2,  0),
        Flags              = raw.GetInt32OrDefault(14, 0),
        ParentFactionId    = raw.GetInt32OrDefault(18, 0),
        Name               = raw.GetStringOrDefault(19, ""),
        Description        = raw.GetStringOrDefault(36, "")
    };
}

public sealed class TbcChrRacesSchema : DbcSchemaBase<ChrRaceRecord>
{
    public override string FileName => "ChrRaces.dbc";
    /// <summary>
    /// TeamId has no column in this layout and is 0 for every row, so rows cannot be told apart by
    /// it. ClientPrefix comes from column 12.
    /// </summary>
    public override ChrRaceRecord ProjectTyped(DbcRecord raw) => new()
    {
        Id           = raw.GetInt32OrDefault(0,  0),
        Flags        = raw.GetInt32OrDefault(1,  0),
        FactionId    = raw.GetInt32OrDefault(2,  0),
        TeamId       = 0,
        ClientPrefix = raw.GetStringOrDefault(12, ""),
        Name         = raw.GetStringOrDefault(14, "")
    };
}

public sealed class TbcSpellSchema : DbcSchemaBase<SpellRecord>
{
    // Field 0=Id, 1=Category, 2=Dispel, 3=Mechanic, 4=Attributes, 5=AttributesEx.
    public override string FileName => "Spell.dbc";
    /// <summary>
    /// The first six columns match the WOTLK Spell schema, but SpellIconId, Name, Rank and
    /// SchoolMask sit at 124, 131, 148 and 215.
    /// </summary>
    public override SpellRecord ProjectTyped(DbcRecord raw) => new()
    {
        Id          = raw.GetInt32OrDefault(0,   0),
        Category    = raw.GetInt32OrDefault(1,   0),
        Dispel      = raw.GetInt32OrDefault(2,   0),
        Mechanic    = raw.GetInt32OrDefault(3,   0),
        Attributes  = raw.GetInt32OrDefault(4,   0),
        AttributesEx= raw.GetInt32OrDefault(5,   0),
        SchoolMask  = raw.GetInt32OrDefault(215, 0),
        Name        = raw.GetStringOrDefault(131, ""),
        Rank        = raw.GetStringOrDefault(148, ""),
        SpellIconId = raw.GetInt32OrDefault(124, 0)
    };
}

public sealed class TbcTalentSchema : DbcSchemaBase<TalentRecord>
{
    // Extends base 4-field layout with 5 SpellRank columns.
    public override string FileName => "Talent.dbc";
    /// <summary>
    /// SpellId and SpellRanks[0] both read column 4, so SpellId always equals the first rank entry.
    /// Ranks is derived separately by CountRanks over the same five columns.
    /// </summary>
    public override TalentRecord ProjectTyped(DbcRecord raw) => new()
    {
        Id          = raw.GetInt32OrDefault(0, 0),
        TabId       = raw.GetInt32OrDefault(1, 0),
        TierId      = raw.GetInt32OrDefault(2, 0),
        ColumnIndex = raw.GetInt32OrDefault(3, 0),
        SpellId     = raw.GetInt32OrDefault(4, 0),
        SpellRanks  =
        [
            raw.GetInt32OrDefault(4, 0),
            raw.GetInt32OrDefault(5, 0),
            raw.GetInt32OrDefault(6, 0),
            raw.GetInt32OrDefault(7, 0),
            raw.GetInt32OrDefault(8, 0),
        ],
        Ranks = CountRanks(raw)
    };

    /// <summary>
    /// Counts how many of columns 4 through 8 are nonzero, not how many lead in a run; for example,
    /// 101, 0, 103, 0, 0 gives 2.
    /// </summary>
    private static int CountRanks(DbcRecord raw)
    {
        var count = 0;
        for (var i = 0; i < 5; i++)
            if (raw.GetInt32OrDefault(4 + i, 0) != 0) count++;
        // An all-zero row still reports 1 rank, so Ranks is never 0 even when SpellRanks holds
        // only zeros.
        return count > 0 ? count : 1;
    }
}

// ── Map.dbc ──────────────────────────────────────────────────────────────────
public sealed class TbcMapSchema : DbcSchemaBase<MapRecord>
{
    public override string FileName => "Map.dbc";
    public override MapRecord ProjectTyped(DbcRecord raw) => new()
    {
        Id           = raw.GetInt32OrDefault(0, 0),
        Directory    = raw.GetStringOrDefault(1, ""),
        InstanceType = raw.GetInt32OrDefault(2, 0),
        Flags        = raw.GetInt32OrDefault(3, 0),
        MapName      = raw.GetStringOrDefault(4, "") // Name
    };
}

// ── Item.dbc ────────────────────────────────────────────────────────────────
public sealed class TbcItemSchema : DbcSchemaBase<ItemRecord>
{
    public override string FileName => "Item.dbc";
    /// <summary>
    /// Only Entry, DisplayId, InventoryType and SheatheType have columns, 0 to 3. ClassId,
    /// SubclassId, SoundOverrideSubclass, Material and IconFileDataId are 0 for every row.
    /// </summary>
    public override ItemRecord ProjectTyped(DbcRecord raw) => new()
    {
        Entry      = raw.GetInt32OrDefault(0, 0),
        ClassId    = 0,
        SubclassId = 0,
        SoundOverrideSubclass = 0,
        Material   = 0,
        DisplayId  = raw.GetInt32OrDefault(1, 0),
        InventoryType = raw.GetInt32OrDefault(2, 0),
        SheatheType   = raw.GetInt32OrDefault(3, 0),
        IconFileDataId = 0
    };
}

// ── Achievement.dbc ──────────────────────────────────────────────────────────
public sealed class TbcAchievementSchema : DbcSchemaBase<AchievementRecord>
{
    public override string FileName => "Achievement.dbc";
    /// <summary>
    /// Sets Required to false, the only override of it among these schemas.
    /// </summary>
    public override bool Required => false;
    /// <summary>
    /// After Title at 4, Description jumps to 21 and the numbers to 38 through 42. None of the
    /// columns in between are read.
    /// </summary>
    public override AchievementRecord ProjectTyped(DbcRecord raw) => new()
    {
        Id = raw.GetInt32OrDefault(0, 0),
        Faction = raw.GetInt32OrDefault(1, 0),
        InstanceId = raw.GetInt32OrDefault(2, 0),
        Title = raw.GetStringOrDefault(4, ""),
        Description = raw.GetStringOrDefault(21, ""),
        Category = raw.GetInt32OrDefault(38, 0),
        Points = raw.GetInt32OrDefault(39, 0),
        OrderInCategory = raw.GetInt32OrDefault(40, 0),
        Flags = raw.GetInt32OrDefault(41, 0),
        IconId = raw.GetInt32OrDefault(42, 0)
    };
}

// ── ItemSet.dbc ────────────────────────────────────────────────────────────
public sealed class TbcItemSetSchema : DbcSchemaBase<ItemSetRecord>
{
    public override string FileName => "ItemSet.dbc";
    /// <summary>
    /// SetSpellIds[i] and SetThresholds[i] come from columns 35+i and 43+i, so index i lines up
    /// across the two 8-entry arrays. SpellId re-reads column 35 and so equals SetSpellIds[0].
    /// Columns 2 to 17 are not read.
    /// </summary>
    public override ItemSetRecord ProjectTyped(DbcRecord raw) => new()
    {
        Id   = raw.GetInt32OrDefault(0, 0),
        Name = raw.GetStringOrDefault(1, ""),
        // 18-34: itemID[17]
        ItemIds =
        [
            raw.GetInt32OrDefault(18, 0), raw.GetInt32OrDefault(19, 0), raw.GetInt32OrDefault(20, 0),
            raw.GetInt32OrDefault(21, 0), raw.GetInt32OrDefault(22, 0), raw.GetInt32OrDefault(23, 0),
            raw.GetInt32OrDefault(24, 0), raw.GetInt32OrDefault(25, 0), raw.GetInt32OrDefault(26, 0),
            raw.GetInt32OrDefault(27, 0), raw.GetInt32OrDefault(28, 0), raw.GetInt32OrDefault(29, 0),
            raw.GetInt32OrDefault(30, 0), raw.GetInt32OrDefault(31, 0), raw.GetInt32OrDefault(32, 0),
            raw.GetInt32OrDefault(33, 0), raw.GetInt32OrDefault(34, 0)
        ],
        // 35-42: setSpellId[8]
        SetSpellIds =
        [
            raw.GetInt32OrDefault(35, 0), raw.GetInt32OrDefault(36, 0), raw.GetInt32OrDefault(37, 0),
            raw.GetInt32OrDefault(38, 0), raw.GetInt32OrDefault(39, 0), raw.GetInt32OrDefault(40, 0),
            raw.GetInt32OrDefault(41, 0), raw.GetInt32OrDefault(42, 0)
        ],
        // 43-50: threshold[8]
        SetThresholds =
        [
            raw.GetInt32OrDefault(43, 0), raw.GetInt32OrDefault(44, 0), raw.GetInt32OrDefault(45, 0),
            raw.GetInt32OrDefault(46, 0), raw.GetInt32OrDefault(47, 0), raw.GetInt32OrDefault(48, 0),
            raw.GetInt32OrDefault(49, 0), raw.GetInt32OrDefault(50, 0)
        ],
        SpellId = raw.GetInt32OrDefault(35, 0)
    };
}
