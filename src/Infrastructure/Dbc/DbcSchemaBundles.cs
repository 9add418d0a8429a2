using EvdaNix.Api.Application.Abstractions.Dbc;
using EvdaNix.Api.Application.Constants;
using EvdaNix.Api.Infrastructure.Dbc.Schemas.CATA;
using EvdaNix.Api.Infrastructure.Dbc.Schemas.LEGION;
using EvdaNix.Api.Infrastructure.Dbc.Schemas.MOP;
using EvdaNix.Api.Infrastructure.Dbc.Schemas.TBC;
using EvdaNix.Api.Infrastructure.Dbc.Schemas.WOTLK;

namespace EvdaNix.Api.Infrastructure.Dbc;

/// <summary>
/// Maps each expansion to its supported-DBC list.
/// 
/// TBC / WotLK / Cataclysm / MoP / Legion are the covered expansions; any
/// other expansion yields an empty list.
/// </summary>
public static class DbcSchemaBundles
{
    /// <summary>The number of DBC files per expansion.</summary>
    public const int FileCount = 16;

    /// <summary>Returns the schema bundle for the given expansion.</summary>
    public static IDbcSchema[] For(ExpansionKind expansion) => expansion switch
    {
        ExpansionKind.TBC => new IDbcSchema[]
        {
            new TbcItemSchema(),
            new TbcSpellSchema(),
            new TbcMapSchema(),
            new TbcAreaTableSchema(),
            new TbcAchievementSchema(),
            new TbcFactionSchema(),
            new TbcItemSetSchema(),
            new TbcEnchantmentSchema(),
            new TbcChrClassesSchema(),
            new TbcChrRacesSchema(),
            new TbcTalentSchema(),
            new TbcCreatureDisplaySchema(),
            new TbcItemDisplaySchema(),
            new TbcGemPropertiesSchema(),
            new TbcSpellIconSchema(),
            new TbcCharTitlesSchema(),
        },
        ExpansionKind.WOTLK => new IDbcSchema[]
        {
            new WotlkItemSchema(),
            new WotlkSpellSchema(),
            new WotlkMapSchema(),
            new WotlkAreaTableSchema(),
            new WotlkAchievementSchema(),
            new WotlkFactionSchema(),
            new WotlkItemSetSchema(),
            new WotlkEnchantmentSchema(),
            new WotlkChrClassesSchema(),
            new WotlkChrRacesSchema(),
            new WotlkTalentSchema(),
            new WotlkCreatureDisplaySchema(),
            new WotlkItemDisplaySchema(),
            new WotlkGemPropertiesSchema(),
            new WotlkSpellIconSchema(),
            new WotlkCharTitlesSchema(),
        },
        ExpansionKind.CATA => new IDbcSchema[]
        {
            new CataItemSchema(),
            new CataSpellSchema(),
            new CataMapSchema(),
            new CataAreaTableSchema(),
            new CataAchievementSchema(),
            new CataFactionSchema(),
            new CataItemSetSchema(),
            new CataEnchantmentSchema(),
            new CataChrClassesSchema(),
            new CataChrRacesSchema(),
            new CataTalentSchema(),
            new CataCreatureDisplaySchema(),
            new CataItemDisplaySchema(),
            new CataGemPropertiesSchema(),
            new CataSpellIconSchema(),
            new CataCharTitlesSchema(),
        },
        ExpansionKind.MOP => new IDbcSchema[]
        {
            new MopItemSchema(),
            new MopSpellSchema(),
            new MopMapSchema(),
            new MopAreaTableSchema(),
            new MopAchievementSchema(),
            new MopFactionSchema(),
            new MopItemSetSchema(),
            new MopEnchantmentSchema(),
            new MopChrClassesSchema(),
            new MopChrRacesSchema(),
            new MopTalentSchema(),
            new MopCreatureDisplaySchema(),
            new MopItemDisplaySchema(),
            new MopGemPropertiesSchema(),
            new MopSpellIconSchema(),
            new MopCharTitlesSchema(),
        },
        ExpansionKind.LEGION => new IDbcSchema[]
        {
            new LegionItemSchema(),
            new LegionSpellSchema(),
            new LegionMapSchema(),
            new LegionAreaTableSchema(),
            new LegionAchievementSchema(),
            new LegionFactionSchema(),
            new LegionItemSetSchema(),
            new LegionEnchantmentSchema(),
            new LegionChrClassesSchema(),
            new LegionChrRacesSchema(),
            new LegionTalentSchema(),
            new LegionCreatureDisplaySchema(),
            new LegionItemDisplaySchema(),
            new LegionGemPropertiesSchema(),
            new LegionSpellIconSchema(),
            new LegionCharTitlesSchema(),
        },
        _ => Array.Empty<IDbcSchema>(),
    };
}
