/*
 * Holds one playable class row as init-only values; the names default to empty strings.
 */
namespace EvdaNix.Api.Application.Abstractions.Dbc.Records;

/// <summary>Typed projection of ChrClasses.dbc.</summary>
public sealed class ChrClassRecord
{
    public int Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public int PowerType { get; init; }
    public string FileName { get; init; } = string.Empty;   // internal name, e.g. "WARRIOR"
}
