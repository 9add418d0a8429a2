/*
 * Holds one area (zone or subzone) row as init-only values; the name defaults to an empty string.
 */
namespace EvdaNix.Api.Application.Abstractions.Dbc.Records;

/// <summary>Typed projection of AreaTable.dbc.</summary>
public sealed class AreaRecord
{
    public int Id { get; init; }
    public int ContinentId { get; init; }
    public int ParentAreaId { get; init; }
    public int AreaBit { get; init; }
    public int Flags { get; init; }
    public int ExplorationLevel { get; init; }
    public string AreaName { get; init; } = string.Empty;
}
