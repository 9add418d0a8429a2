/*
 * Holds one spell row as init-only values; name and rank default to empty strings, and columns a
 * build keeps in other files stay zero.
 */
namespace EvdaNix.Api.Application.Abstractions.Dbc.Records;

/// <summary>Typed projection of Spell.dbc.</summary>
public sealed class SpellRecord
{
    public int Id { get; init; }
    public int Category { get; init; }
    public int Dispel { get; init; }
    public int Mechanic { get; init; }
    public int Attributes { get; init; }
    public int AttributesEx { get; init; }
    public int SchoolMask { get; init; }
    public string Name { get; init; } = string.Empty;
    public string Rank { get; init; } = string.Empty;
    public int SpellIconId { get; init; }
}
