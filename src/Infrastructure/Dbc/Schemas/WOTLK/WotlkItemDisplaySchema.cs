/*
 * Projects an ItemDisplayInfo.dbc row into an ItemDisplayInfoRecord for the WotLK bundle, with the
 * same columns as the TBC schema.
 */
using EvdaNix.Api.Application.Abstractions.Dbc;
using EvdaNix.Api.Application.Abstractions.Dbc.Records;
using EvdaNix.Api.Infrastructure.Dbc.Engine;

namespace EvdaNix.Api.Infrastructure.Dbc.Schemas.WOTLK;

public sealed class WotlkItemDisplaySchema : DbcSchemaBase<ItemDisplayInfoRecord>
{
    public override string FileName => "ItemDisplayInfo.dbc";
    /// <summary>
    /// Model, texture and icon strings come from columns 1, 2, 3 and 5; GeosetGroup is the integer
    /// at 7.
    /// </summary>
    public override ItemDisplayInfoRecord ProjectTyped(DbcRecord raw) => new()
    {
        Id = raw.GetInt32OrDefault(0, 0),
        Model1 = raw.GetStringOrDefault(1, ""),
        Model2 = raw.GetStringOrDefault(2, ""),
        Texture = raw.GetStringOrDefault(3, ""),
        InventoryIcon = raw.GetStringOrDefault(5, ""),
        GeosetGroup = raw.GetInt32OrDefault(7, 0),
    };
}
