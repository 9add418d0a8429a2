namespace EvdaNix.Api.Application.Abstractions.Dbc.Records;

/// <summary>Item set row: member pieces + bonus spell thresholds.</summary>
public sealed class ItemSetRecord
{
    public int Id { get; init; }
    public string Name { get; init; } = string.Empty;

    /// <summary>Member item IDs that complete this set.</summary>
    public IReadOnlyList<int> ItemIds { get; init; } = Array.Empty<int>();

    /// <summary>Bonus spell per bonus threshold (parallel to <see cref="SetThresholds"/>).</summary>
    public IReadOnlyList<int> SetSpellIds { get; init; } = Array.Empty<int>();

    /// <summary>Equipped-piece count required to activate <see cref="SetSpellIds"/>[i].</summary>
    public IReadOnlyList<int> SetThresholds { get; init; } = Array.Empty<int>();

    public int SpellId { get; init; }
}
