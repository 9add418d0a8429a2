namespace EvdaNix.Api.Application.Abstractions.Persistence;

/// <summary>
/// Snapshot of the persisted aggregate combat stats the loader
/// surfaces for a single character: health, primary attributes,
/// armor, per-school resistances (Holy .. Arcane), avoidance and
/// crit percentages, attack / spell power, maximum powers and
/// resilience.
/// </summary>
public sealed class CharacterStatsRecord
{
    /// <summary>
    /// Character guid the values were sourced from.
    /// </summary>
    public required ulong Guid { get; init; }

    public int MaxHealth { get; init; }
    public int Strength { get; init; }
    public int Agility { get; init; }
    public int Stamina { get; init; }
    public int Intellect { get; init; }
    public int Spirit { get; init; }
    public int Armor { get; init; }
    public int ResistHoly { get; init; }
    public int ResistFire { get; init; }
    public int ResistNature { get; init; }
    public int ResistFrost { get; init; }
    public int ResistShadow { get; init; }
    public int ResistArcane { get; init; }
    public float BlockPct { get; init; }
    public float DodgePct { get; init; }
    public float ParryPct { get; init; }
    public float CritPct { get; init; }
    public float RangedCritPct { get; init; }
    public float SpellCritPct { get; init; }
    public int AttackPower { get; init; }
    public int RangedAttackPower { get; init; }
    public int SpellPower { get; init; }
    public IReadOnlyList<int> MaxPowers { get; init; } = [];
    public int? Resilience { get; init; }
}
