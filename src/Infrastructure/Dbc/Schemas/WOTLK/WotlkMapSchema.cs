/*
 * Projects a Map.dbc row into a MapRecord for the WotLK bundle.
 */
using EvdaNix.Api.Application.Abstractions.Dbc;
using EvdaNix.Api.Application.Abstractions.Dbc.Records;
using EvdaNix.Api.Infrastructure.Dbc.Engine;

namespace EvdaNix.Api.Infrastructure.Dbc.Schemas.WOTLK;

public sealed class WotlkMapSchema : DbcSchemaBase<MapRecord>
{
    public override string FileName => "Map.dbc";
    /// <summary>
    /// Directory and MapName are strings at columns 1 and 5; column 4 is skipped between Flags at 3
    /// and the name.
    /// </summary>
    public override MapRecord ProjectTyped(DbcRecord raw) => new()
    {
        Id = raw.GetInt32OrDefault(0, 0),
        Directory = raw.GetStringOrDefault(1, ""),
        InstanceType = raw.GetInt32OrDefault(2, 0),
        Flags = raw.GetInt32OrDefault(3, 0),
        MapName = raw.GetStringOrDefault(5, ""),
    };
}
