/*
 * Projects a CreatureDisplayInfo.dbc row into a CreatureDisplayInfoRecord for the TBC bundle,
 * mixing one float column with integer and string columns.
 */
using EvdaNix.Api.Application.Abstractions.Dbc;
using EvdaNix.Api.Application.Abstractions.Dbc.Records;
using EvdaNix.Api.Infrastructure.Dbc.Engine;

namespace EvdaNix.Api.Infrastructure.Dbc.Schemas.TBC;

public sealed class TbcCreatureDisplaySchema : DbcSchemaBase<CreatureDisplayInfoRecord>
{
    public override string FileName => "CreatureDisplayInfo.dbc";
    /// <summary>
    /// Scale passes 1.0f as its default, the only non-zero, non-empty default here; the three
    /// textures and the portrait texture come from columns 6 to 9, and columns 2 and 3 are not
    /// read.
    /// </summary>
    public override CreatureDisplayInfoRecord ProjectTyped(DbcRecord raw) => new()
    {
        Id = raw.GetInt32OrDefault(0, 0),
        ModelId = raw.GetInt32OrDefault(1, 0),
        Scale = raw.GetFloatOrDefault(4, 1.0f),
        Texture1 = raw.GetStringOrDefault(6, ""),
        Texture2 = raw.GetStringOrDefault(7, ""),
        Texture3 = raw.GetStringOrDefault(8, ""),
        PortraitTexture = raw.GetStringOrDefault(9, ""),
    };
}
