/*
 * Maps rows of the Cataclysm client data files onto the application's record types: each schema
 * names one WDBC file and reads chosen fields from a DbcRecord by column index. DbcProviderBase
 * reads the file from the cata folder, passes every row through the schema's projection, and
 * indexes the records it knows by their key field. Every getter falls back to the default it is
 * given, so a row with fewer columns than an index asks for yields 0, an empty string or the
 * stated default instead of an error. Columns not listed here are never read.
 */
using EvdaNix.Api.Application.Abstractions.Dbc;
using EvdaNix.Api.Application.Abstractions.Dbc.Records;
using EvdaNix.Api.Infrastructure.Dbc.Engine;

namespace EvdaNix.Api.Infrastructure.Dbc.Schemas.CATA;

public sealed class CataAchievementSchema : DbcSchemaBase<AchievementRecord>
{
    public override string FileName => "Achievement.dbc";

    /// <summary>
    /// Index 3 is passed over. Title and Description each come from one string field, and an offset
    /// past the end of the string block also gives an empty text.
    /// </summary>
    public override AchievementRecord ProjectTyped(DbcRecord raw) => new()
    {
        Id              = raw.GetInt32OrDefault(0, 0),
        Faction         = raw.GetInt32OrDefault(1, 0),
        InstanceId      = raw.GetInt32OrDefault(2, 0),
        Title           = raw.GetStringOrDefault(4, string.Empty),
        Description     = raw.GetStringOrDefault(5, string.Empty),
        Category        = raw.GetInt32OrDefault(6, 0),
        Points          = raw.GetInt32OrDefault(7, 0),
        OrderInCategory = raw.GetInt32OrDefault(8, 0),
        Flags           = raw.GetInt32OrDefault(9, 0),
        IconId          = raw.GetInt32OrDefault(10, 0),
    };
}

public sealed class CataAreaTableSchema : DbcSchemaBase<AreaRecord>
{
    public override string FileName => "AreaTable.dbc";

    /// <summary>
    /// Indices 5 to 9 are not read, so ExplorationLevel and the name jump straight to 10 and 11.
    /// </summary>
    public override AreaRecord ProjectTyped(DbcRecord raw) => new()
    {
        Id               = raw.GetInt32OrDefault(0, 0),
        ContinentId      = raw.GetInt32OrDefault(1, 0),
        ParentAreaId     = raw.GetInt32OrDefault(2, 0),
        AreaBit          = raw.GetInt32OrDefault(3, 0),
        Flags            = raw.GetInt32OrDefault(4, 0),
        ExplorationLevel = raw.GetInt32OrDefault(10, 0),
        AreaName         = raw.GetStringOrDefault(11, string.Empty),
    };
}

public sealed class CataFactionSchema : DbcSchemaBase<FactionRecord>
{
    public override string FileName => "Faction.dbc";

    public override FactionRecord ProjectTyped(DbcRecord raw) => new()
    {
        Id                 = raw.GetInt32OrDefault(0, 0),
        ReputationIndex    = raw.GetInt32OrDefault(1, 0),
        ReputationRaceMask = raw.GetInt32OrDefault(2, 0),
        Flags              = raw.GetInt32OrDefault(14, 0),
        ParentFactionId    = raw.GetInt32OrDefault(18, 0),
        Name               = raw.GetStringOrDefault(23, string.Empty),
        Description        = raw.GetStringOrDefault(24, string.Empty),
    };
}

public sealed class CataEnchantmentSchema : DbcSchemaBase<ItemEnchantmentRecord>
{
    public override string FileName => "SpellItemEnchantment.dbc";

    /// <summary>
    /// The effect columns are read out of index order, with the spell from 11 and the amount from
    /// 8. Each initializer reads its own offset, so reordering these lines changes nothing, but
    /// only that single value per field reaches the record.
    /// </summary>
    public override ItemEnchantmentRecord ProjectTyped(DbcRecord raw) => new()
    {
        Id             = raw.GetInt32OrDefault(0, 0),
        Charges        = raw.GetInt32OrDefault(1, 0),
        EffectType     = raw.GetInt32OrDefault(2, 0),
        EffectSpellId  = raw.GetInt32OrDefault(11, 0),
        EffectAmount   = raw.GetInt32OrDefault(8, 0),
        Name           = raw.GetStringOrDefault(14, string.Empty),
    };
}

public sealed class CataCharTitlesSchema : DbcSchemaBase<CharTitleRecord>
{
    public override string FileName => "CharTitles.dbc";

    /// <summary>
    /// DbcProviderBase keys titles by MaskId, not Id, for GetCharTitleByMask. Rows sharing a mask
    /// overwrite each other, and the later row wins. A row too short for index 4 lands on key 0.
    /// </summary>
    public override CharTitleRecord ProjectTyped(DbcRecord raw) => new()
    {
        Id         = raw.GetInt32OrDefault(0, 0),
        MaskId     = raw.GetInt32OrDefault(4, 0),
        Name       = raw.GetStringOrDefault(2, string.Empty),
        NameFemale = raw.GetStringOrDefault(3, string.Empty),
    };
}

public sealed class CataChrRacesSchema : DbcSchemaBase<ChrRaceRecord>
{
    public override string FileName => "ChrRaces.dbc";

    public override ChrRaceRecord ProjectTyped(DbcRecord raw) => new()
    {
        Id           = raw.GetInt32OrDefault(0, 0),
        Flags        = raw.GetInt32OrDefault(1, 0),
        FactionId    = raw.GetInt32OrDefault(2, 0),
        TeamId       = raw.GetInt32OrDefault(13, 0),
        ClientPrefix = raw.GetStringOrDefault(11, string.Empty),
        Name         = raw.GetStringOrDefault(14, string.Empty),
    };
}

public sealed class CataChrClassesSchema : DbcSchemaBase<ChrClassRecord>
{
    public override string FileName => "ChrClasses.dbc";

    /// <summary>
    /// Inside this initializer FileName is the record's own property, filled from index 6. It is
    /// not the schema's FileName override above.
    /// </summary>
    public override ChrClassRecord ProjectTyped(DbcRecord raw) => new()
    {
        Id        = raw.GetInt32OrDefault(0, 0),
        Name      = raw.GetStringOrDefault(3, string.Empty),
        PowerType = raw.GetInt32OrDefault(1, 0),
        FileName  = raw.GetStringOrDefault(6, string.Empty),
    };
}

public sealed class CataCreatureDisplaySchema : DbcSchemaBase<CreatureDisplayInfoRecord>
{
    public override string FileName => "CreatureDisplayInfo.dbc";

    /// <summary>
    /// When the row lacks index 4, Scale falls back to 1.0 and not 0, so a short row gives a scale
    /// of one rather than zero.
    /// </summary>
    public override CreatureDisplayInfoRecord ProjectTyped(DbcRecord raw) => new()
    {
        Id              = raw.GetInt32OrDefault(0, 0),
        ModelId         = raw.GetInt32OrDefault(1, 0),
        Scale           = raw.GetFloatOrDefault(4, 1.0f),
        Texture1        = raw.GetStringOrDefault(6, string.Empty),
        Texture2        = raw.GetStringOrDefault(7, string.Empty),
        Texture3        = raw.GetStringOrDefault(8, string.Empty),
        PortraitTexture = raw.GetStringOrDefault(9, string.Empty),
    };
}

// Cataclysm 4.3.4 keeps one language per file, so every text column is a single field.

public sealed class CataItemSchema : DbcSchemaBase<ItemRecord>
{
    /// <summary>
    /// Entry, read from index 0, is the key that DbcProviderBase uses for GetItem.
    /// </summary>
    public override string FileName => "Item.dbc";

    // { 0:ID, 1:Class, 2:Subclass, 3:SoundOverrideSubclass, 4:Material,
    //   5:DisplayInfoID, 6:InventoryType, 7:SheatheType }
    public override ItemRecord ProjectTyped(DbcRecord raw) => new()
    {
        Entry                 = raw.GetInt32OrDefault(0, 0),
        ClassId               = raw.GetInt32OrDefault(1, 0),
        SubclassId            = raw.GetInt32OrDefault(2, 0),
        SoundOverrideSubclass = raw.GetInt32OrDefault(3, 0),
        Material              = raw.GetInt32OrDefault(4, 0),
        DisplayId             = raw.GetInt32OrDefault(5, 0),
        InventoryType         = raw.GetInt32OrDefault(6, 0),
        SheatheType           = raw.GetInt32OrDefault(7, 0),
    };
}

// Category, Dispel and Mechanic moved to SpellCategories.dbc, which the bundle does not read.
public sealed class CataSpellSchema : DbcSchemaBase<SpellRecord>
{
    /// <summary>
    /// ResolveSpellIconName follows SpellIconId at index 19 into the SpellIcon table. A 0 there, or
    /// a row too short to hold it, makes that lookup return an empty string.
    /// </summary>
    public override string FileName => "Spell.dbc";

    // { 0:ID, 1:Attributes, 2:AttributesEx, 19:SpellIconID, 21:Name, 22:Rank, 25:SchoolMask }
    public override SpellRecord ProjectTyped(DbcRecord raw) => new()
    {
        Id           = raw.GetInt32OrDefault(0, 0),
        Attributes   = raw.GetInt32OrDefault(1, 0),
        AttributesEx = raw.GetInt32OrDefault(2, 0),
        SpellIconId  = raw.GetInt32OrDefault(19, 0),
        Name         = raw.GetStringOrDefault(21, string.Empty),
        Rank         = raw.GetStringOrDefault(22, string.Empty),
        SchoolMask   = raw.GetInt32OrDefault(25, 0),
    };
}

public sealed class CataMapSchema : DbcSchemaBase<MapRecord>
{
    /// <summary>
    /// Index 4 is not read, so MapName comes from index 5.
    /// </summary>
    public override string FileName => "Map.dbc";

    // { 0:ID, 1:Directory, 2:InstanceType, 3:Flags, 5:MapName }
    public override MapRecord ProjectTyped(DbcRecord raw) => new()
    {
        Id           = raw.GetInt32OrDefault(0, 0),
        Directory    = raw.GetStringOrDefault(1, string.Empty),
        InstanceType = raw.GetInt32OrDefault(2, 0),
        Flags        = raw.GetInt32OrDefault(3, 0),
        MapName      = raw.GetStringOrDefault(5, string.Empty),
    };
}

public sealed class CataItemSetSchema : DbcSchemaBase<ItemSetRecord>
{
    /// <summary>
    /// The three arrays always have 17, 8 and 8 slots, with 0 in any slot the row does not reach.
    /// SpellId repeats index 19, the same value as SetSpellIds[0].
    /// </summary>
    public override string FileName => "ItemSet.dbc";

    // { 0:ID, 1:Name, 2-18:Item[17], 19-26:SpellID[8], 27-34:Threshold[8] }
    public override ItemSetRecord ProjectTyped(DbcRecord raw) => new()
    {
        Id            = raw.GetInt32OrDefault(0, 0),
        Name          = raw.GetStringOrDefault(1, string.Empty),
        ItemIds       = Enumerable.Range(2, 17).Select(i => raw.GetInt32OrDefault(i, 0)).ToArray(),
        SetSpellIds   = Enumerable.Range(19, 8).Select(i => raw.GetInt32OrDefault(i, 0)).ToArray(),
        SetThresholds = Enumerable.Range(27, 8).Select(i => raw.GetInt32OrDefault(i, 0)).ToArray(),
        SpellId       = raw.GetInt32OrDefault(19, 0),
    };
}

// The class lives on TalentTab.dbc, which the bundle does not read.
public sealed class CataTalentSchema : DbcSchemaBase<TalentRecord>
{
    public override string FileName => "Talent.dbc";

    // { 0:ID, 1:TabID, 2:Row, 3:Column, 4-8:SpellRank[5] }
    public override TalentRecord ProjectTyped(DbcRecord raw)
    {
        // Ranks 1 to 5 sit at indices 4 to 8. The count below treats a 0 entry as no rank, and a
        // short row pads the array with zeros, so it always has five entries.
        var ranks = Enumerable.Range(4, 5).Select(i => raw.GetInt32OrDefault(i, 0)).ToArray();
        // SpellId is the first rank. Ranks counts the nonzero entries wherever they sit and never
        // drops below one: {100, 101, 102, 0, 0} gives 3, {100, 0, 102, 0, 0} gives 2, and all
        // zeros gives 1.
        return new()
        {
            Id          = raw.GetInt32OrDefault(0, 0),
            TabId       = raw.GetInt32OrDefault(1, 0),
            TierId      = raw.GetInt32OrDefault(2, 0),
            ColumnIndex = raw.GetInt32OrDefault(3, 0),
            SpellId     = ranks[0],
            SpellRanks  = ranks,
            Ranks       = Math.Max(1, ranks.Count(s => s != 0)),
        };
    }
}

public sealed class CataItemDisplaySchema : DbcSchemaBase<ItemDisplayInfoRecord>
{
    /// <summary>
    /// Only the first texture, the first icon and the first geoset group are read. Indices 4, 6, 8
    /// and 9 are left out.
    /// </summary>
    public override string FileName => "ItemDisplayInfo.dbc";

    // { 0:ID, 1-2:Model[2], 3-4:ModelTexture[2], 5-6:InventoryIcon[2], 7-9:GeosetGroup[3] }
    public override ItemDisplayInfoRecord ProjectTyped(DbcRecord raw) => new()
    {
        Id            = raw.GetInt32OrDefault(0, 0),
        Model1        = raw.GetStringOrDefault(1, string.Empty),
        Model2        = raw.GetStringOrDefault(2, string.Empty),
        Texture       = raw.GetStringOrDefault(3, string.Empty),
        InventoryIcon = raw.GetStringOrDefault(5, string.Empty),
        GeosetGroup   = raw.GetInt32OrDefault(7, 0),
    };
}

public sealed class CataGemPropertiesSchema : DbcSchemaBase<GemPropertiesRecord>
{
    /// <summary>
    /// Index 3 is skipped, so only the count from index 2 reaches MaxCount.
    /// </summary>
    public override string FileName => "GemProperties.dbc";

    // { 0:ID, 1:EnchantmentID, 2:MaxCountInv, 3:MaxCountItem, 4:Color, 5:MinItemLevel }
    public override GemPropertiesRecord ProjectTyped(DbcRecord raw) => new()
    {
        Id                   = raw.GetInt32OrDefault(0, 0),
        SpellItemEnchantment = raw.GetInt32OrDefault(1, 0),
        MaxCount             = raw.GetInt32OrDefault(2, 0),
        ColorMask            = raw.GetInt32OrDefault(4, 0),
        MinLevel             = raw.GetInt32OrDefault(5, 0),
    };
}

public sealed class CataSpellIconSchema : DbcSchemaBase<SpellIconRecord>
{
    public override string FileName => "SpellIcon.dbc";

    /// <summary>
    /// DbcProviderBase keys icons by this Id, which must match the SpellIconId a spell row carries
    /// for ResolveSpellIconName to find it.
    /// </summary>
    public override SpellIconRecord ProjectTyped(DbcRecord raw) => new()
    {
        Id              = raw.GetInt32OrDefault(0, 0),
        TextureFilename = raw.GetStringOrDefault(1, string.Empty),
    };
}
