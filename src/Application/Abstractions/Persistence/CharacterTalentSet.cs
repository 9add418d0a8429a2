namespace EvdaNix.Api.Application.Abstractions.Persistence;

/// <summary>
/// Pre-mapping talent set + the id-space the rows are persisted in.
/// </summary>
public sealed class CharacterTalentSet
{
    /// <summary>
    /// Rows from <c>character_talent</c>.
    /// </summary>
    public IReadOnlyList<CharacterTalentEntry> Entries { get; init; } = [];

    /// <summary>
    /// Which id space the rows in <see cref="Entries"/> are persisted in.
    /// </summary>
    public required TalentIdKind IdKind { get; init; }

    /// <summary>
    /// When true, the talent set is derived from the spellbook rather
    /// than from stored talent rows.
    /// </summary>
    public required bool DerivedFromSpellbook { get; init; }

    /// <summary>Singleton used to short-circuit "no talents" lookups.</summary>
    public static CharacterTalentSet None { get; } = new()
    {
        IdKind = TalentIdKind.TalentDbcId,
        DerivedFromSpellbook = false,
    };
}
