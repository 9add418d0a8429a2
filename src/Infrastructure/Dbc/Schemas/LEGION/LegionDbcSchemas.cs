/*
 * Maps records from the Legion-era client data files onto the application's shared record types,
 * one sealed schema class per file. Each class names the file it reads, and some override Required
 * to false. Its ProjectTyped picks values from a DbcRecord by 0-based column position, passing 0
 * or an empty string as the fallback to GetInt32OrDefault and GetStringOrDefault. Fields with no
 * Legion column get fixed values: 0, empty strings, empty arrays, a scale of 1.0f or one rank. The
 * schemas share no state, and each projection depends only on the record passed in.
 */
using EvdaNix.Api.Application.Abstractions.Dbc;
using EvdaNix.Api.Application.Abstractions.Dbc.Records;
using EvdaNix.Api.Infrastructure.Dbc.Engine;

namespace EvdaNix.Api.Infrastructure.Dbc.Schemas.LEGION;

// ============================================================================
// LEGION SCHEMAS. Position indexes are 0-based column indexes.
// ============================================================================

public sealed class LegionItemSchema : DbcSchemaBase<ItemRecord>
{
    /// <summary>
    /// Unlike most schemas in this file, this one leaves Required at the base default. DisplayId is
    /// fixed at 0 because no column is read for it, and IconFileDataId comes from column 1.
    /// </summary>
    public override string FileName => "Item.dbc";

    // { 0:ID, 1:IconFileDataID, 2:class, 3:subclass, 4:sound override,
    //   5:material, 6:inventoryType, 7:sheatheType }
    public override ItemRecord ProjectTyped(DbcRecord raw) => new()
    {
        Entry                = raw.GetInt32OrDefault(0, 0),
        ClassId              = raw.GetInt32OrDefault(2, 0),
        SubclassId           = raw.GetInt32OrDefault(3, 0),
        SoundOverrideSubclass= raw.GetInt32OrDefault(4, 0),
        Material             = raw.GetInt32OrDefault(5, 0),
        DisplayId            = 0,
        InventoryType        = raw.GetInt32OrDefault(6, 0),
        SheatheType          = raw.GetInt32OrDefault(7, 0),
        IconFileDataId       = raw.GetInt32OrDefault(1, 0),
    };
}

/// <summary>
/// ItemIds always has exactly 17 entries, one per column from 2 to 18 in column order. Zero slots
/// are kept, not filtered. Column 1 is not read, and Name stays empty.
/// </summary>
public sealed class LegionItemSetSchema : DbcSchemaBase<ItemSetRecord>
{
    public override string FileName => "ItemSet.dbc";
    public override bool Required => false;

    // { 0:ID, 2-18:Item[17] }
    public override ItemSetRecord ProjectTyped(DbcRecord raw) => new()
    {
        Id           = raw.GetInt32OrDefault(0, 0),
        Name         = string.Empty,
        ItemIds      = new[]
        {
            raw.GetInt32OrDefault(2,  0), raw.GetInt32OrDefault(3,  0),
            raw.GetInt32OrDefault(4,  0), raw.GetInt32OrDefault(5,  0),
            raw.GetInt32OrDefault(6,  0), raw.GetInt32OrDefault(7,  0),
            raw.GetInt32OrDefault(8,  0), raw.GetInt32OrDefault(9,  0),
            raw.GetInt32OrDefault(10, 0), raw.GetInt32OrDefault(11, 0),
            raw.GetInt32OrDefault(12, 0), raw.GetInt32OrDefault(13, 0),
            raw.GetInt32OrDefault(14, 0), raw.GetInt32OrDefault(15, 0),
            raw.GetInt32OrDefault(16, 0), raw.GetInt32OrDefault(17, 0),
            raw.GetInt32OrDefault(18, 0),
        },
        SetSpellIds  = Array.Empty<int>(),   // absent in Legion
        SetThresholds= Array.Empty<int>(),
        SpellId      = 0,
    };
}

public sealed class LegionMapSchema : DbcSchemaBase<MapRecord>
{
    public override string FileName => "Map.dbc";
    public override bool Required => false;

    /// <summary>
    /// Only the ID column is read. Directory, MapName, InstanceType and Flags are fixed at empty or
    /// 0, so these records carry map ids but no names.
    /// </summary>
    public override MapRecord ProjectTyped(DbcRecord raw) => new()
    {
        Id           = raw.GetInt32OrDefault(0, 0),
        Directory    = string.Empty,
        InstanceType = 0,
        Flags        = 0,
        MapName      = string.Empty,
    };
}

// SpellIcon.dbc is { ID, TextureFilename } - matches MOP.
public sealed class LegionSpellIconSchema : DbcSchemaBase<SpellIconRecord>
{
    public override string FileName => "SpellIcon.dbc";

    /// <summary>
    /// This is the only string read in this file. Column 1 holds the texture filename, with an
    /// empty string as the fallback.
    /// </summary>
    public override SpellIconRecord ProjectTyped(DbcRecord raw) => new()
    {
        Id              = raw.GetInt32OrDefault(0, 0),
        TextureFilename = raw.GetStringOrDefault(1, string.Empty),
    };
}

public sealed class LegionSpellSchema : DbcSchemaBase<SpellRecord>
{
    public override string FileName => "Spell.dbc";
    public override bool Required => false;

    /// <summary>
    /// Columns 1 to 5 go in order into Category, Dispel, Mechanic, Attributes and AttributesEx.
    /// SchoolMask, Name, Rank and SpellIconId get no column, so a spell's name and icon can't be
    /// resolved through this record.
    /// </summary>
    public override SpellRecord ProjectTyped(DbcRecord raw) => new()
    {
        Id          = raw.GetInt32OrDefault(0, 0),
        Category    = raw.GetInt32OrDefault(1, 0),
        Dispel      = raw.GetInt32OrDefault(2, 0),
        Mechanic    = raw.GetInt32OrDefault(3, 0),
        Attributes  = raw.GetInt32OrDefault(4, 0),
        AttributesEx= raw.GetInt32OrDefault(5, 0),
        SchoolMask  = 0,
        Name        = string.Empty,
        Rank        = string.Empty,
        SpellIconId = 0,
    };
}

public sealed class LegionTalentSchema : DbcSchemaBase<TalentRecord>
{
    public override string FileName => "Talent.dbc";

    /// <summary>
    /// Columns are not read in field order: 1 is the tab, 2 the spell, 5 the tier, 6 the column
    /// index and 10 the class. Columns 3, 4 and 7 to 9 are not read, and Ranks is always 1.
    /// </summary>
    public override TalentRecord ProjectTyped(DbcRecord raw) => new()
    {
        Id          = raw.GetInt32OrDefault(0, 0),
        TabId       = raw.GetInt32OrDefault(1, 0),
        TierId      = raw.GetInt32OrDefault(5, 0),
        ColumnIndex = raw.GetInt32OrDefault(6, 0),
        SpellId     = raw.GetInt32OrDefault(2, 0),
        ClassId     = raw.GetInt32OrDefault(10, 0),
        Ranks       = 1,
    };
}

public sealed class LegionGemPropertiesSchema : DbcSchemaBase<GemPropertiesRecord>
{
    public override string FileName => "GemProperties.dbc";

    /// <summary>
    /// ColorMask is column 1 and the enchantment is column 2, the reverse of field order. MinLevel
    /// is column 3, and MaxCount is fixed at 0.
    /// </summary>
    public override GemPropertiesRecord ProjectTyped(DbcRecord raw) => new()
    {
        Id                   = raw.GetInt32OrDefault(0, 0),
        SpellItemEnchantment = raw.GetInt32OrDefault(2, 0),
        MaxCount             = 0,
        MinLevel             = raw.GetInt32OrDefault(3, 0),
        ColorMask            = raw.GetInt32OrDefault(1, 0),
    };
}

public sealed class LegionItemDisplaySchema : DbcSchemaBase<ItemDisplayInfoRecord>
{
    public override string FileName => "ItemDisplayInfo.dbc";
    public override bool Required => false;

    /// <summary>
    /// Apart from the ID, only column 7 (GeosetGroup) is read. Every model and texture name,
    /// InventoryIcon included, stays empty.
    /// </summary>
    public override ItemDisplayInfoRecord ProjectTyped(DbcRecord raw) => new()
    {
        Id            = raw.GetInt32OrDefault(0, 0),
        Model1        = string.Empty,
        Model2        = string.Empty,
        Texture       = string.Empty,
        InventoryIcon = string.Empty,
        GeosetGroup   = raw.GetInt32OrDefault(7, 0),
    };
}

public sealed class LegionCreatureDisplaySchema : DbcSchemaBase<CreatureDisplayInfoRecord>
{
    public override string FileName => "CreatureDisplayInfo.dbc";
    public override bool Required => false;

    /// <summary>
    /// Scale is fixed at 1.0f rather than read, so every display projects at unit scale. ModelId
    /// comes from column 1, and every texture name is empty.
    /// </summary>
    public override CreatureDisplayInfoRecord ProjectTyped(DbcRecord raw) => new()
    {
        Id              = raw.GetInt32OrDefault(0, 0),
        ModelId         = raw.GetInt32OrDefault(1, 0),
        Scale           = 1.0f,
        Texture1        = string.Empty,
        Texture2        = string.Empty,
        Texture3        = string.Empty,
        PortraitTexture = string.Empty,
    };
}

public sealed class LegionCharTitlesSchema : DbcSchemaBase<CharTitleRecord>
{
    public override string FileName => "CharTitles.dbc";
    public override bool Required => false;

    /// <summary>
    /// MaskId is column 3. Columns 1 and 2 are skipped, and both name forms stay empty.
    /// </summary>
    public override CharTitleRecord ProjectTyped(DbcRecord raw) => new()
    {
        Id         = raw.GetInt32OrDefault(0, 0),
        MaskId     = raw.GetInt32OrDefault(3, 0),
        Name       = string.Empty,
        NameFemale = string.Empty,
    };
}

public sealed class LegionAchievementSchema : DbcSchemaBase<AchievementRecord>
{
    public override string FileName => "Achievement.dbc";
    public override bool Required => false;

    /// <summary>
    /// Id is read from column 12 rather than column 0, and IconId from column 13. The other columns
    /// read are 3 (flags), 4 (faction), 6 (category), 7 (order) and 10 (points). InstanceId, Title
    /// and Description are fixed at 0 or empty.
    /// </summary>
    public override AchievementRecord ProjectTyped(DbcRecord raw) => new()
    {
        Id              = raw.GetInt32OrDefault(12, 0),
        Faction         = raw.GetInt32OrDefault(4, 0),
        InstanceId      = 0,
        Title           = string.Empty,
        Description     = string.Empty,
        Category        = raw.GetInt32OrDefault(6, 0),
        Points          = raw.GetInt32OrDefault(10, 0),
        OrderInCategory = raw.GetInt32OrDefault(7, 0),
        Flags           = raw.GetInt32OrDefault(3, 0),
        IconId          = raw.GetInt32OrDefault(13, 0),
    };
}

public sealed class LegionAreaTableSchema : DbcSchemaBase<AreaRecord>
{
    public override string FileName => "AreaTable.dbc";
    public override bool Required => false;

    /// <summary>
    /// Columns 0 to 4 map in order. ExplorationLevel is 0 and AreaName is empty.
    /// </summary>
    public override AreaRecord ProjectTyped(DbcRecord raw) => new()
    {
        Id               = raw.GetInt32OrDefault(0, 0),
        ContinentId      = raw.GetInt32OrDefault(1, 0),
        ParentAreaId     = raw.GetInt32OrDefault(2, 0),
        AreaBit          = raw.GetInt32OrDefault(3, 0),
        Flags            = raw.GetInt32OrDefault(4, 0),
        ExplorationLevel = 0,
        AreaName         = string.Empty,
    };
}

public sealed class LegionFactionSchema : DbcSchemaBase<FactionRecord>
{
    public override string FileName => "Faction.dbc";
    public override bool Required => false;

    /// <summary>
    /// Id is column 6, not column 0. ReputationIndex is column 1, the race mask 2, flags 14 and the
    /// parent faction 18.
    /// </summary>
    public override FactionRecord ProjectTyped(DbcRecord raw) => new()
    {
        Id                   = raw.GetInt32OrDefault(6, 0),
        ReputationIndex      = raw.GetInt32OrDefault(1, 0),
        ReputationRaceMask   = raw.GetInt32OrDefault(2, 0),
        Flags                = raw.GetInt32OrDefault(14, 0),
        ParentFactionId      = raw.GetInt32OrDefault(18, 0),
        Name                 = string.Empty,
        Description          = string.Empty,
    };
}

public sealed class LegionEnchantmentSchema : DbcSchemaBase<ItemEnchantmentRecord>
{
    public override string FileName => "SpellItemEnchantment.dbc";
    public override bool Required => false;

    /// <summary>
    /// Only the ID is read. Charges, effect type, effect spell and amount are all 0, so no
    /// enchantment effect can be derived from these records.
    /// </summary>
    public override ItemEnchantmentRecord ProjectTyped(DbcRecord raw) => new()
    {
        Id             = raw.GetInt32OrDefault(0, 0),
        Charges        = 0,
        EffectType     = 0,
        EffectSpellId  = 0,
        EffectAmount   = 0,
        Name           = string.Empty,
    };
}

public sealed class LegionChrClassesSchema : DbcSchemaBase<ChrClassRecord>
{
    public override string FileName => "ChrClasses.dbc";
    public override bool Required => false;

    /// <summary>
    /// Id is column 19 and PowerType is column 13. Name and FileName stay empty.
    /// </summary>
    public override ChrClassRecord ProjectTyped(DbcRecord raw) => new()
    {
        Id        = raw.GetInt32OrDefault(19, 0),
        Name      = string.Empty,
        PowerType = raw.GetInt32OrDefault(13, 0),
        FileName  = string.Empty,
    };
}

public sealed class LegionChrRacesSchema : DbcSchemaBase<ChrRaceRecord>
{
    public override string FileName => "ChrRaces.dbc";
    public override bool Required => false;

    /// <summary>
    /// Id is column 20. Every other field is fixed at 0 or empty, FactionId and TeamId included.
    /// </summary>
    public override ChrRaceRecord ProjectTyped(DbcRecord raw) => new()
    {
        Id           = raw.GetInt32OrDefault(20, 0),
        Flags        = 0,
        FactionId    = 0,
        TeamId       = 0,
        ClientPrefix = string.Empty,
        Name         = string.Empty,
    };
}
