using EvdaNix.Api.Application.Abstractions.Dbc;
using EvdaNix.Api.Application.Abstractions.Dbc.Records;
using EvdaNix.Api.Infrastructure.Dbc.Engine;

namespace EvdaNix.Api.Infrastructure.Dbc.Schemas.CATA;

public sealed class CataAchievementSchema : DbcSchemaBase<AchievementRecord>
{
    public override string FileName => "Achievement.dbc";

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

    public override ItemEnchantmentRecord ProjectTyped(DbcRecord raw) => new()
    {
        Id             = raw.GetInt32OrDefault(0, 0),
        Charges        = raw.GetInt32OrDefault(1, 0),
        EffectType     = raw.GetInt32OrDefault(2, 0),
        EffectSpellId  = raw.GetInt32OrDefault(5, 0),
        EffectAmount   = raw.GetInt32OrDefault(8, 0),
        Name           = raw.GetStringOrDefault(14, string.Empty),
    };
}

public sealed class CataCharTitlesSchema : DbcSchemaBase<CharTitleRecord>
{
    public override string FileName => "CharTitles.dbc";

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
