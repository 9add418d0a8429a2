/*
 * Holds one playable race row as init-only values; the names default to empty strings.
 */
namespace EvdaNix.Api.Application.Abstractions.Dbc.Records;

/// <summary>Typed projection of ChrRaces.dbc.</summary>
public sealed class ChrRaceRecord
{
    public int Id { get; init; }
    public int Flags { get; init; }
    public int FactionId { get; init; }
    public int TeamId { get; init; }
    public string ClientPrefix { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
}
