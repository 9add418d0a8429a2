/*
 * Projects a ChrClasses.dbc row into a ChrClassRecord for the WotLK bundle, matching the TBC
 * column layout.
 */
using EvdaNix.Api.Application.Abstractions.Dbc;
using EvdaNix.Api.Application.Abstractions.Dbc.Records;
using EvdaNix.Api.Infrastructure.Dbc.Engine;

namespace EvdaNix.Api.Infrastructure.Dbc.Schemas.WOTLK;

public sealed class WotlkChrClassesSchema : DbcSchemaBase<ChrClassRecord>
{
    public override string FileName => "ChrClasses.dbc";
    /// <summary>
    /// The record's FileName field is the string at column 55, separate from the FileName property
    /// that names the DBC.
    /// </summary>
    public override ChrClassRecord ProjectTyped(DbcRecord raw) => new()
    {
        Id = raw.GetInt32OrDefault(0, 0),
        Name = raw.GetStringOrDefault(4, ""),
        PowerType = raw.GetInt32OrDefault(2, 0),
        FileName = raw.GetStringOrDefault(55, ""),
    };
}
