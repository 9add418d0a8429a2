/*
 * Projects a SpellIcon.dbc row into a SpellIconRecord for the TBC bundle.
 */
using EvdaNix.Api.Application.Abstractions.Dbc;
using EvdaNix.Api.Application.Abstractions.Dbc.Records;
using EvdaNix.Api.Infrastructure.Dbc.Engine;

namespace EvdaNix.Api.Infrastructure.Dbc.Schemas.TBC;

public sealed class TbcSpellIconSchema : DbcSchemaBase<SpellIconRecord>
{
    public override string FileName => "SpellIcon.dbc";
    /// <summary>
    /// Only two columns are read: the integer Id at 0 and the texture path string at 1.
    /// </summary>
    public override SpellIconRecord ProjectTyped(DbcRecord raw) => new()
    {
        Id = raw.GetInt32OrDefault(0, 0),
        TextureFilename = raw.GetStringOrDefault(1, ""),
    };
}
