/*
 * Holds one talent row as init-only values: its place in a tree and the spell each rank teaches.
 */
namespace EvdaNix.Api.Application.Abstractions.Dbc.Records;

/// <summary>Typed projection of Talent.dbc.</summary>
public sealed class TalentRecord
{
    public int Id { get; init; }
    public int TabId { get; init; }
    public int TierId { get; init; }
    public int ColumnIndex { get; init; }
    public int ClassId { get; init; }

    /// <summary>The rank-one spell.</summary>
    public int SpellId { get; init; }

    /// <summary>The spell taught by each rank, rank one first; empty where the file has one spell.</summary>
    public IReadOnlyList<int> SpellRanks { get; init; } = Array.Empty<int>();

    public int Ranks { get; init; }
}
