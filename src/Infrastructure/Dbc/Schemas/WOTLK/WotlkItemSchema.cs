/*
 * Projects an Item.dbc row into an ItemRecord for the WotLK bundle by reading the first eight
 * integer columns in order.
 */
using EvdaNix.Api.Application.Abstractions.Dbc;
using EvdaNix.Api.Application.Abstractions.Dbc.Records;
using EvdaNix.Api.Infrastructure.Dbc.Engine;

namespace EvdaNix.Api.Infrastructure.Dbc.Schemas.WOTLK;

public sealed class WotlkItemSchema : DbcSchemaBase<ItemRecord>
{
    public override string FileName => "Item.dbc";
    /// <summary>
    /// Columns 0 to 7 map one to one onto Entry through SheatheType; IconFileDataId is not read
    /// from the row and is always 0.
    /// </summary>
    public override ItemRecord ProjectTyped(DbcRecord raw) => new()
    {
        Entry = raw.GetInt32OrDefault(0, 0),
        ClassId = raw.GetInt32OrDefault(1, 0),
        SubclassId = raw.GetInt32OrDefault(2, 0),
        SoundOverrideSubclass = raw.GetInt32OrDefault(3, 0),
        Material = raw.GetInt32OrDefault(4, 0),
        DisplayId = raw.GetInt32OrDefault(5, 0),
        InventoryType = raw.GetInt32OrDefault(6, 0),
        SheatheType = raw.GetInt32OrDefault(7, 0),
        IconFileDataId = 0,
    };
}
