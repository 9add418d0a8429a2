/*
 * Turns one raw AreaTable.dbc row into an AreaRecord by reading fixed column positions; the TBC
 * branch of DbcSchemaBundles.For creates one instance of it in the TBC bundle.
 */
using EvdaNix.Api.Application.Abstractions.Dbc;
using EvdaNix.Api.Application.Abstractions.Dbc.Records;
using EvdaNix.Api.Infrastructure.Dbc.Engine;

namespace EvdaNix.Api.Infrastructure.Dbc.Schemas.TBC;

public sealed class TbcAreaTableSchema : DbcSchemaBase<AreaRecord>
{
    public override string FileName => "AreaTable.dbc";
    /// <summary>
    /// Columns 0 to 4 map in order onto Id through Flags, then ExplorationLevel comes from 10 and
    /// AreaName from 11; columns 5 to 9 are not read here.
    /// </summary>
    public override AreaRecord ProjectTyped(DbcRecord raw) => new()
    {
        Id = raw.GetInt32OrDefault(0, 0),
        ContinentId = raw.GetInt32OrDefault(1, 0),
        ParentAreaId = raw.GetInt32OrDefault(2, 0),
        AreaBit = raw.GetInt32OrDefault(3, 0),
        Flags = raw.GetInt32OrDefault(4, 0),
        ExplorationLevel = raw.GetInt32OrDefault(10, 0),
        AreaName = raw.GetStringOrDefault(11, ""),
    };
}
