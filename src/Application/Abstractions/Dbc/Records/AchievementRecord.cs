/*
 * Holds one achievement row as init-only values; title and description default to empty strings.
 */
namespace EvdaNix.Api.Application.Abstractions.Dbc.Records;

/// <summary>Typed projection of Achievement.dbc.</summary>
public sealed class AchievementRecord
{
    public int Id { get; init; }
    public int Faction { get; init; }
    public int InstanceId { get; init; }
    public string Title { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public int Category { get; init; }
    public int Points { get; init; }
    public int OrderInCategory { get; init; }
    public int Flags { get; init; }
    public int IconId { get; init; }
}
