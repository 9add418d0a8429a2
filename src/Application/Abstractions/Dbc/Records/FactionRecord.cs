/*
 * Holds one faction row as init-only values; name and description default to empty strings.
 */
namespace EvdaNix.Api.Application.Abstractions.Dbc.Records;

/// <summary>Typed projection of Faction.dbc.</summary>
public sealed class FactionRecord
{
    public int Id { get; init; }
    public int ReputationIndex { get; init; }
    public int ReputationRaceMask { get; init; }
    public int Flags { get; init; }
    public int ParentFactionId { get; init; }
    public string Name { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
}
