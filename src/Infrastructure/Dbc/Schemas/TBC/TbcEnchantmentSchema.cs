/*
 * Projects a SpellItemEnchantment.dbc row into an ItemEnchantmentRecord for the TBC bundle.
 */
using EvdaNix.Api.Application.Abstractions.Dbc;
using EvdaNix.Api.Application.Abstractions.Dbc.Records;
using EvdaNix.Api.Infrastructure.Dbc.Engine;

namespace EvdaNix.Api.Infrastructure.Dbc.Schemas.TBC;

public sealed class TbcEnchantmentSchema : DbcSchemaBase<ItemEnchantmentRecord>
{
    public override string FileName => "SpellItemEnchantment.dbc";
    /// <summary>
    /// EffectSpellId reads column 11 but EffectAmount reads the earlier column 8, so the
    /// initializer order does not follow column order; Name is the string at 14.
    /// </summary>
    public override ItemEnchantmentRecord ProjectTyped(DbcRecord raw) => new()
    {
        Id = raw.GetInt32OrDefault(0, 0),
        Charges = raw.GetInt32OrDefault(1, 0),
        EffectType = raw.GetInt32OrDefault(2, 0),
        EffectSpellId = raw.GetInt32OrDefault(11, 0),
        EffectAmount = raw.GetInt32OrDefault(8, 0),
        Name = raw.GetStringOrDefault(14, ""),
    };
}
