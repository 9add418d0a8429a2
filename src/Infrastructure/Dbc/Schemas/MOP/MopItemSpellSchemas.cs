/*
 * Turns raw rows from the MOP Item, ItemSet, Map, SpellIcon, Spell and Talent tables into the
 * shared typed records, reading each field from a fixed 0-based column position. Each schema class
 * pairs a FileName with a ProjectTyped method. ProjectTyped reads columns from a DbcRecord through
 * GetInt32OrDefault or GetStringOrDefault, passing 0 or an empty string as the default. Record
 * fields that these tables do not supply are set to constants instead of being read. The classes
 * hold no state, so each ProjectTyped call depends only on the row passed in.
 */
using EvdaNix.Api.Application.Abstractions.Dbc;
using EvdaNix.Api.Application.Abstractions.Dbc.Records;
using EvdaNix.Api.Infrastructure.Dbc.Engine;

namespace EvdaNix.Api.Infrastructure.Dbc.Schemas.MOP;

// ============================================================================
// MOP SCHEMAS. Position indexes are 0-based column indexes.
// SpellIcon.dbc is { ID, TextureFilename } - no CastingTimeIndex.
// ============================================================================

public sealed class MopItemSchema : DbcSchemaBase<ItemRecord>
{
    /// <summary>
    /// Only columns 0 through 7 are read. IconFileDataId is not taken from any column, so it is
    /// always 0 for items projected here.
    /// </summary>
    public override string FileName => "Item.dbc";

    // { 0:ID, 1:Class, 2:Subclass, 3:SoundOverrideSubclass, 4:Material,
    //   5:DisplayInfoID, 6:InventoryType, 7:SheatheType }
    public override ItemRecord ProjectTyped(DbcRecord raw) => new()
    {
        Entry                = raw.GetInt32OrDefault(0, 0),
        ClassId              = raw.GetInt32OrDefault(1, 0),
        SubclassId           = raw.GetInt32OrDefault(2, 0),
        SoundOverrideSubclass= raw.GetInt32OrDefault(3, 0),
        Material             = raw.GetInt32OrDefault(4, 0),
        DisplayId            = raw.GetInt32OrDefault(5, 0),
        InventoryType        = raw.GetInt32OrDefault(6, 0),
        SheatheType          = raw.GetInt32OrDefault(7, 0),
        IconFileDataId       = 0,
    };
}

/// <summary>
/// Each projected set always has arrays of fixed length: 17 item slots, 8 spell slots and 8
/// threshold slots. Unused slots read through as whatever the row holds, with 0 as the default.
/// </summary>
public sealed class MopItemSetSchema : DbcSchemaBase<ItemSetRecord>
{
    /// <summary>
    /// Slot i of SetSpellIds comes from column 19+i and slot i of SetThresholds comes from column
    /// 27+i. For example, index 2 reads columns 21 and 29. SpellId reads column 19 again, so it
    /// always equals SetSpellIds[0].
    /// </summary>
    public override string FileName => "ItemSet.dbc";

    // { 0:ID, 1:Name, 2-18:Item[17], 19-26:SpellID[8], 27-34:Threshold[8] }
    public override ItemSetRecord ProjectTyped(DbcRecord raw) => new()
    {
        Id           = raw.GetInt32OrDefault(0, 0),
        Name         = raw.GetStringOrDefault(1, string.Empty),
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
        SetSpellIds  = new[]
        {
            raw.GetInt32OrDefault(19, 0), raw.GetInt32OrDefault(20, 0),
            raw.GetInt32OrDefault(21, 0), raw.GetInt32OrDefault(22, 0),
            raw.GetInt32OrDefault(23, 0), raw.GetInt32OrDefault(24, 0),
            raw.GetInt32OrDefault(25, 0), raw.GetInt32OrDefault(26, 0),
        },
        SetThresholds = new[]
        {
            raw.GetInt32OrDefault(27, 0), raw.GetInt32OrDefault(28, 0),
            raw.GetInt32OrDefault(29, 0), raw.GetInt32OrDefault(30, 0),
            raw.GetInt32OrDefault(31, 0), raw.GetInt32OrDefault(32, 0),
            raw.GetInt32OrDefault(33, 0), raw.GetInt32OrDefault(34, 0),
        },
        SpellId      = raw.GetInt32OrDefault(19, 0),
    };
}

public sealed class MopMapSchema : DbcSchemaBase<MapRecord>
{
    /// <summary>
    /// Column 4 is skipped, and MapName is read from column 5. Shifting the MapName index would
    /// make it read a different column.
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

// SpellIcon.dbc: { ID, TextureFilename } only (no CastingTimeIndex).
public sealed class MopSpellIconSchema : DbcSchemaBase<SpellIconRecord>
{
    public override string FileName => "SpellIcon.dbc";

    /// <summary>
    /// Only two columns are read, so any extra columns in a row are ignored.
    /// </summary>
    public override SpellIconRecord ProjectTyped(DbcRecord raw) => new()
    {
        Id              = raw.GetInt32OrDefault(0, 0),
        TextureFilename = raw.GetStringOrDefault(1, string.Empty),
    };
}

// No SchoolMask column and no per-spell SpellIconID.
public sealed class MopSpellSchema : DbcSchemaBase<SpellRecord>
{
    public override string FileName => "Spell.dbc";

    /// <summary>
    /// The integer fields read columns 0 through 5 in the order the record declares them.
    /// SchoolMask and SpellIconId get constant zeros rather than column reads.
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
        Name        = raw.GetStringOrDefault(1, string.Empty),
        Rank        = raw.GetStringOrDefault(2, string.Empty),
        SpellIconId = 0,
    };
}

public sealed class MopTalentSchema : DbcSchemaBase<TalentRecord>
{
    /// <summary>
    /// TierId and ColumnIndex come straight from columns 2 and 3 with no range check, so a missing
    /// value falls back to 0 like any other field.
    /// </summary>
    public override string FileName => "Talent.dbc";

    /// <summary>
    /// ClassId and Ranks are constants, not column reads. Every talent projected here reports
    /// ClassId 0 and exactly one rank, whatever the row contains.
    /// </summary>
    public override TalentRecord ProjectTyped(DbcRecord raw) => new()
    {
        Id          = raw.GetInt32OrDefault(0, 0),
        TabId       = raw.GetInt32OrDefault(1, 0),
        TierId      = raw.GetInt32OrDefault(2, 0),
        ColumnIndex = raw.GetInt32OrDefault(3, 0),
        SpellId     = raw.GetInt32OrDefault(4, 0),
        ClassId     = 0,
        Ranks       = 1,
    };
}
