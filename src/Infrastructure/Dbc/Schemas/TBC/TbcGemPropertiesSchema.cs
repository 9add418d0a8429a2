/*
 * Projects a GemProperties.dbc row into a GemPropertiesRecord for the TBC bundle.
 */
using EvdaNix.Api.Application.Abstractions.Dbc;
using EvdaNix.Api.Application.Abstractions.Dbc.Records;
using EvdaNix.Api.Infrastructure.Dbc.Engine;

namespace EvdaNix.Api.Infrastructure.Dbc.Schemas.TBC;

public sealed class TbcGemPropertiesSchema : DbcSchemaBase<GemPropertiesRecord>
{
    public override string FileName => "GemProperties.dbc";
    /// <summary>
    /// Columns 0, 1, 2 and 4 are read and column 3 is skipped; MinLevel is not taken from the row
    /// at all, so every record carries 0.
    /// </summary>
    public override GemPropertiesRecord ProjectTyped(DbcRecord raw) => new()
    {
        Id = raw.GetInt32OrDefault(0, 0),
        SpellItemEnchantment = raw.GetInt32OrDefault(1, 0),
        MaxCount = raw.GetInt32OrDefault(2, 0),
        MinLevel = 0, // TBC gem-min-level not present in stock GemProperties.dbc
        ColorMask = raw.GetInt32OrDefault(4, 0),
    };
}
