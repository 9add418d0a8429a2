using EvdaNix.Api.Application.Abstractions.Dbc;
using EvdaNix.Api.Application.Abstractions.Dbc.Records;
using EvdaNix.Api.Infrastructure.Dbc.Engine;

namespace EvdaNix.Api.Infrastructure.Dbc.Schemas.TBC;

public sealed class TbcAchievementSchema : DbcSchemaBase<AchievementRecord>
{
    public override string FileName => "Achievement.dbc";
    public override AchievementRecord ProjectTyped(DbcRecord raw) => new()
    {
        Id = raw.GetInt32OrDefault(0, 0),
        Faction = raw.GetInt32OrDefault(1, 0),
        InstanceId = raw.GetInt32OrDefault(2, 0),
        Title = raw.GetStringOrDefault(4, ""),
        Description = raw.GetStringOrDefault(21, ""),
        Category = raw.GetInt32OrDefault(38, 0),
        Points = raw.GetInt32OrDefault(39, 0),
        OrderInCategory = raw.GetInt32OrDefault(40, 0),
        Flags = raw.GetInt32OrDefault(41, 0),
        IconId = raw.GetInt32OrDefault(42, 0),
    };
}
