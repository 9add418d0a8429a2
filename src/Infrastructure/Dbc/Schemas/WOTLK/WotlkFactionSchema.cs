/*
 * Projects a Faction.dbc row into a FactionRecord for the WotLK bundle.
 */
using EvdaNix.Api.Application.Abstractions.Dbc;
using EvdaNix.Api.Application.Abstractions.Dbc.Records;
using EvdaNix.Api.Infrastructure.Dbc.Engine;

namespace EvdaNix.Api.Infrastructure.Dbc.Schemas.WOTLK;

public sealed class WotlkFactionSchema : DbcSchemaBase<FactionRecord>
{
    public override string FileName => "Faction.dbc";
    /// <summary>
    /// Reads sparse columns: 0 to 2, then Flags at 14, ParentFactionId at 18 and the two strings,
    /// Name at 23 and Description at 40.
    /// </summary>
    public override FactionRecord ProjectTyped(DbcRecord raw) => new()
    {
        Id = raw.GetInt32OrDefault(0, 0),
        ReputationIndex = raw.GetInt32OrDefault(1, 0),
        ReputationRaceMask = raw.GetInt32OrDefault(2, 0),
        Flags = raw.GetInt32OrDefault(14, 0),
        ParentFactionId = raw.GetInt32OrDefault(18, 0),
        Name = raw.GetStringOrDefault(23, ""),
        Description = raw.GetStringOrDefault(40, ""),
    };
}
