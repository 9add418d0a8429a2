/*
 * Projects an ItemSet.dbc row into an ItemSetRecord for the WotLK bundle, packing three runs of
 * consecutive columns into fixed-length arrays.
 */
using EvdaNix.Api.Application.Abstractions.Dbc;
using EvdaNix.Api.Application.Abstractions.Dbc.Records;
using EvdaNix.Api.Infrastructure.Dbc.Engine;

namespace EvdaNix.Api.Infrastructure.Dbc.Schemas.WOTLK;

/// <summary>
/// WotLK ItemSet.dbc projection: id at column 0, name at column 1,
/// item ids at columns 18..34, set spells at 35..42 and thresholds at 43..50.
/// </summary>
public sealed class WotlkItemSetSchema : DbcSchemaBase<ItemSetRecord>
{
    public override string FileName => "ItemSet.dbc";

    /// <summary>
    /// ItemIds always has 17 entries and the two bonus arrays 8 each, whatever the row holds, since
    /// every slot is read with 0 as its default. Each array keeps column order, so index i of
    /// SetSpellIds is column 35+i and index i of SetThresholds is column 43+i; index 2, for
    /// example, is columns 37 and 45. Columns 2 to 17 are not read. SpellId reads the same column
    /// 35 as SetSpellIds[0].
    /// </summary>
    public override ItemSetRecord ProjectTyped(DbcRecord raw) => new()
    {
        Id = raw.GetInt32OrDefault(0, 0),
        Name = raw.GetStringOrDefault(1, ""),
        ItemIds = new[] {
            raw.GetInt32OrDefault(18, 0), raw.GetInt32OrDefault(19, 0),
            raw.GetInt32OrDefault(20, 0), raw.GetInt32OrDefault(21, 0),
            raw.GetInt32OrDefault(22, 0), raw.GetInt32OrDefault(23, 0),
            raw.GetInt32OrDefault(24, 0), raw.GetInt32OrDefault(25, 0),
            raw.GetInt32OrDefault(26, 0), raw.GetInt32OrDefault(27, 0),
            raw.GetInt32OrDefault(28, 0), raw.GetInt32OrDefault(29, 0),
            raw.GetInt32OrDefault(30, 0), raw.GetInt32OrDefault(31, 0),
            raw.GetInt32OrDefault(32, 0), raw.GetInt32OrDefault(33, 0),
            raw.GetInt32OrDefault(34, 0),
        },
        SetSpellIds = new[] {
            raw.GetInt32OrDefault(35, 0), raw.GetInt32OrDefault(36, 0),
            raw.GetInt32OrDefault(37, 0), raw.GetInt32OrDefault(38, 0),
            raw.GetInt32OrDefault(39, 0), raw.GetInt32OrDefault(40, 0),
            raw.GetInt32OrDefault(41, 0), raw.GetInt32OrDefault(42, 0),
        },
        SetThresholds = new[] {
            raw.GetInt32OrDefault(43, 0), raw.GetInt32OrDefault(44, 0),
            raw.GetInt32OrDefault(45, 0), raw.GetInt32OrDefault(46, 0),
            raw.GetInt32OrDefault(47, 0), raw.GetInt32OrDefault(48, 0),
            raw.GetInt32OrDefault(49, 0), raw.GetInt32OrDefault(50, 0),
        },
        SpellId = raw.GetInt32OrDefault(35, 0),
    };
}
