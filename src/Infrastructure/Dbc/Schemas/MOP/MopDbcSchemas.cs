/*
 * Maps rows from ten client data tables onto the shared typed record classes, with one sealed
 * schema class per table. Each class names its source file through FileName. Its ProjectTyped
 * turns a DbcRecord into the record by reading columns at fixed zero-based indices. Each read
 * passes a fallback: 0, an empty string, or 1.0f for the creature scale. The classes declare no
 * fields, so each row projects on its own, independent of any other row. Several indices differ
 * from the same tables in the TBC set, for example Faction names at 23 rather than 19, so indices
 * cannot be copied between the two sets.
 */
using EvdaNix.Api.Application.Abstractions.Dbc;
using EvdaNix.Api.Application.Abstractions.Dbc.Records;
using EvdaNix.Api.Infrastructure.Dbc.Engine;

namespace EvdaNix.Api.Infrastructure.Dbc.Schemas.MOP;

// ── Achievement.dbc (5.4.8) ──────────────────────────────────────────────────
public sealed class MopAchievementSchema : DbcSchemaBase<AchievementRecord>
{
    public override string FileName => "Achievement.dbc";
    /// <summary>
    /// Column 3 is not read. Title and Description come from 4 and 5, and the numeric properties
    /// take columns 6 through 10 in order.
    /// </summary>
    public override AchievementRecord ProjectTyped(DbcRecord raw) => new()
    {
        Id = raw.GetInt32OrDefault(0, 0),
        Faction = raw.GetInt32OrDefault(1, 0),
        InstanceId = raw.GetInt32OrDefault(2, 0),

        Title = raw.GetStringOrDefault(4, ""), 
        Description = raw.GetStringOrDefault(5, ""),

        Category = raw.GetInt32OrDefault(6, 0),
        Points = raw.GetInt32OrDefault(7, 0),
        OrderInCategory = raw.GetInt32OrDefault(8, 0),
        Flags = raw.GetInt32OrDefault(9, 0),
        IconId = raw.GetInt32OrDefault(10, 0)
    };
}

// ── AreaTable.dbc (5.4.8) ──────────────────────────────────────────────────
public sealed class MopAreaTableSchema : DbcSchemaBase<AreaRecord>
{
    public override string FileName => "AreaTable.dbc";
    /// <summary>
    /// Columns 5 to 11 are skipped. ExplorationLevel jumps to 12, and AreaName sits right after it
    /// at 13.
    /// </summary>
    public override AreaRecord ProjectTyped(DbcRecord raw) => new()
    {
        Id             = raw.GetInt32OrDefault(0, 0),
        ContinentId    = raw.GetInt32OrDefault(1, 0),
        ParentAreaId   = raw.GetInt32OrDefault(2, 0),
        AreaBit        = raw.GetInt32OrDefault(3, 0),
        Flags          = raw.GetInt32OrDefault(4, 0),
        ExplorationLevel= raw.GetInt32OrDefault(12, 0),
        AreaName       = raw.GetStringOrDefault(13, ""),
    };
}

// ── ItemDisplayInfo.dbc (5.4.8) ────────────────────────────────────────────
public sealed class MopItemDisplaySchema : DbcSchemaBase<ItemDisplayInfoRecord>
{
    public override string FileName => "ItemDisplayInfo.dbc";
    /// <summary>
    /// Models and textures are read as strings from columns 1, 2, 3 and 5. GeosetGroup at 7 is the
    /// only number besides the Id, and columns 4 and 6 are not projected.
    /// </summary>
    public override ItemDisplayInfoRecord ProjectTyped(DbcRecord raw) => new()
    {
        Id              = raw.GetInt32OrDefault(0, 0),
        Model1          = raw.GetStringOrDefault(1, ""),
        Model2          = raw.GetStringOrDefault(2, ""),
        Texture         = raw.GetStringOrDefault(3, ""),
        InventoryIcon   = raw.GetStringOrDefault(5, ""),
        GeosetGroup     = raw.GetInt32OrDefault(7, 0)
    };
}

// ── CreatureDisplayInfo.dbc (5.4.8) ────────────────────────────────────────────
public sealed class MopCreatureDisplaySchema : DbcSchemaBase<CreatureDisplayInfoRecord>
{
    public override string FileName => "CreatureDisplayInfo.dbc";
    /// <summary>
    /// Scale is the only float read here, and its fallback is 1.0f rather than 0, so the fallback
    /// leaves the display at unit scale instead of zero. Columns 2, 3 and 5 are skipped.
    /// </summary>
    public override CreatureDisplayInfoRecord ProjectTyped(DbcRecord raw) => new()
    {
        Id = raw.GetInt32OrDefault(0, 0),
        ModelId = raw.GetInt32OrDefault(1, 0),
        Scale = raw.GetFloatOrDefault(4, 1.0f),
        Texture1 = raw.GetStringOrDefault(6, ""),
        Texture2 = raw.GetStringOrDefault(7, ""),
        Texture3 = raw.GetStringOrDefault(8, ""),
        PortraitTexture = raw.GetStringOrDefault(9, "")
    };
}

// ── CharTitles.dbc (5.4.8) ──────────────────────────────────────────────────
//   0  ID
//   2  Name (en_US)
//   3  Name1 (female en_US)
public sealed class MopCharTitlesSchema : DbcSchemaBase<CharTitleRecord>
{
    public override string FileName => "CharTitles.dbc";
    /// <summary>
    /// MaskId comes from column 4, which the header above does not list. The two names are assigned
    /// after it, out of column order, which has no effect because every read is by index.
    /// </summary>
    public override CharTitleRecord ProjectTyped(DbcRecord raw) => new()
    {
        Id = raw.GetInt32OrDefault(0, 0),
        MaskId = raw.GetInt32OrDefault(4, 0),
        Name = raw.GetStringOrDefault(2, ""),
        NameFemale = raw.GetStringOrDefault(3, "")
    };
}

// ── SpellItemEnchantment.dbc (5.4.8) ───────────────────────────────────────
public sealed class MopEnchantmentSchema : DbcSchemaBase<ItemEnchantmentRecord>
{
    public override string FileName => "SpellItemEnchantment.dbc";
    /// <summary>
    /// EffectSpellId is read from column 8 before EffectAmount from column 5, so property order
    /// does not follow column order. Name sits at 11.
    /// </summary>
    public override ItemEnchantmentRecord ProjectTyped(DbcRecord raw) => new()
    {
        Id = raw.GetInt32OrDefault(0, 0),
        Charges = raw.GetInt32OrDefault(1, 0),
        EffectType = raw.GetInt32OrDefault(2, 0),
        EffectSpellId = raw.GetInt32OrDefault(8, 0),
        EffectAmount = raw.GetInt32OrDefault(5, 0),
        Name = raw.GetStringOrDefault(11, "")
    };
}

// ── Faction.dbc (5.4.8) ────────────────────────────────────────────────────
//   0  ID
//   1  ReputationIndex
//   2  ReputationRaceMask
//  14  FactionGroup
//  18  ParentFactionID
//  23  NameLang[0] (en_US)
//  24  DescriptionLang[0] (en_US)
public sealed class MopFactionSchema : DbcSchemaBase<FactionRecord>
{
    public override string FileName => "Faction.dbc";
    /// <summary>
    /// Name and Description are the adjacent columns 23 and 24, whereas the TBC Faction schema
    /// reads them from 19 and 36.
    /// </summary>
    public override FactionRecord ProjectTyped(DbcRecord raw) => new()
    {
        Id                 = raw.GetInt32OrDefault(0,  0),
        ReputationIndex    = raw.GetInt32OrDefault(1,  0),
        ReputationRaceMask = raw.GetInt32OrDefault(2,  0),
        Flags              = raw.GetInt32OrDefault(14, 0),
        ParentFactionId    = raw.GetInt32OrDefault(18, 0),
        Name               = raw.GetStringOrDefault(23, ""),
        Description        = raw.GetStringOrDefault(24, "")
    };
}

// ── ChrRaces.dbc (5.4.8) ──────────────────────────────────────────────────
//   0  ID
//   1  Flags
//   2  FactionID
//  11  ClientPrefix
//  13  TeamID
//  14  NameLang[0] (en_US)
public sealed class MopChrRacesSchema : DbcSchemaBase<ChrRaceRecord>
{
    public override string FileName => "ChrRaces.dbc";
    /// <summary>
    /// TeamId is read from column 13 here, while the TBC ChrRaces schema sets it to a constant 0
    /// and reads ClientPrefix from 12 instead of 11.
    /// </summary>
    public override ChrRaceRecord ProjectTyped(DbcRecord raw) => new()
    {
        Id           = raw.GetInt32OrDefault(0,  0),
        Flags        = raw.GetInt32OrDefault(1,  0),
        FactionId    = raw.GetInt32OrDefault(2,  0),
        TeamId       = raw.GetInt32OrDefault(13, 0),
        ClientPrefix = raw.GetStringOrDefault(11, ""),
        Name         = raw.GetStringOrDefault(14, "")
    };
}

// ── ChrClasses.dbc (5.4.8) ────────────────────────────────────────────────
//   0  ID
//   1  PowerType
//   3  NameLang[0] (en_US)
public sealed class MopChrClassesSchema : DbcSchemaBase<ChrClassRecord>
{
    public override string FileName => "ChrClasses.dbc";
    /// <summary>
    /// FileName is read from column 6, which the header does not list. Columns 2, 4 and 5 are not
    /// read.
    /// </summary>
    public override ChrClassRecord ProjectTyped(DbcRecord raw) => new()
    {
        Id        = raw.GetInt32OrDefault(0,  0),
        Name      = raw.GetStringOrDefault(3, ""),
        PowerType = raw.GetInt32OrDefault(1,  0),
        FileName  = raw.GetStringOrDefault(6, "")
    };
}

// ── GemProperties.dbc (5.4.8) ─────────────────────────────────────────────
//   0  ID
//   1  EnchantmentID
//   2  MaxCountInItem
//   4  Color
//   5  MinLevel
public sealed class MopGemPropertiesSchema : DbcSchemaBase<GemPropertiesRecord>
{
    public override string FileName => "GemProperties.dbc";
    /// <summary>
    /// ColorMask takes column 4 and MinLevel column 5, assigned out of column order. Column 3 is
    /// not read.
    /// </summary>
    public override GemPropertiesRecord ProjectTyped(DbcRecord raw) => new()
    {
        Id                   = raw.GetInt32OrDefault(0, 0),
        SpellItemEnchantment = raw.GetInt32OrDefault(1, 0),
        MaxCount             = raw.GetInt32OrDefault(2, 0),
        MinLevel             = raw.GetInt32OrDefault(5, 0), // MinLevel
        ColorMask            = raw.GetInt32OrDefault(4, 0)
    };
}
