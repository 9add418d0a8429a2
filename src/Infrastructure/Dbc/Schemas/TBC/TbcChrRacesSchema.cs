using EvdaNix.Api.Application.Abstractions.Dbc;
using EvdaNix.Api.Application.Abstractions.Dbc.Records;
using EvdaNix.Api.Infrastructure.Dbc.Engine;

namespace EvdaNix.Api.Infrastructure.Dbc.Schemas.TBC;

public sealed class TbcChrRacesSchema : DbcSchemaBase<ChrRaceRecord>
{
    public override string FileName => "ChrRaces.dbc";
    public override ChrRaceRecord ProjectTyped(DbcRecord raw) => new()
    {
        Id = raw.GetInt32OrDefault(0, 0),
        Flags = raw.GetInt32OrDefault(1, 0),
        FactionId = raw.GetInt32OrDefault(2, 0),
        TeamId = raw.GetInt32OrDefault(13, 0),
        ClientPrefix = raw.GetStringOrDefault(11, ""),
        Name = raw.GetStringOrDefault(14, ""),
    };
}
