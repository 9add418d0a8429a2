namespace EvdaNix.Api.Application.Abstractions.Persistence;

/// <summary>
/// (id, rank, spec) triple from a <c>character_talent</c> row.
/// </summary>
/// <param name="Id">The TalentDbc id.</param>
/// <param name="Rank">The spent rank.</param>
/// <param name="Spec">0 = primary, 1 = alternate.</param>
public sealed record CharacterTalentEntry(int Id, int Rank, int Spec);
