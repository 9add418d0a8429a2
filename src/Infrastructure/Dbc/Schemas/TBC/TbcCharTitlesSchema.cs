/*
 * Projects one CharTitles.dbc row into a CharTitleRecord for the TBC schema bundle.
 */
using EvdaNix.Api.Application.Abstractions.Dbc;
using EvdaNix.Api.Application.Abstractions.Dbc.Records;
using EvdaNix.Api.Infrastructure.Dbc.Engine;

namespace EvdaNix.Api.Infrastructure.Dbc.Schemas.TBC;

public sealed class TbcCharTitlesSchema : DbcSchemaBase<CharTitleRecord>
{
    public override string FileName => "CharTitles.dbc";
    /// <summary>
    /// Columns are read out of order: MaskId comes from column 36, while the two name strings sit
    /// at 2 and 19.
    /// </summary>
    public override CharTitleRecord ProjectTyped(DbcRecord raw) => new()
    {
        Id = raw.GetInt32OrDefault(0, 0),
        MaskId = raw.GetInt32OrDefault(36, 0),
        Name = raw.GetStringOrDefault(2, ""),
        NameFemale = raw.GetStringOrDefault(19, ""),
    };
}
