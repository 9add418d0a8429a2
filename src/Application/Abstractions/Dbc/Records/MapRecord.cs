/*
 * Holds one map row as init-only values; directory and name default to empty strings.
 */
namespace EvdaNix.Api.Application.Abstractions.Dbc.Records;

/// <summary>Typed projection of Map.dbc.</summary>
public sealed class MapRecord
{
    public int Id { get; init; }
    public string Directory { get; init; } = string.Empty;
    public int InstanceType { get; init; }
    public int Flags { get; init; }
    public string MapName { get; init; } = string.Empty;
}
