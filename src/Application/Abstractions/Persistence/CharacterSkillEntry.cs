namespace EvdaNix.Api.Application.Abstractions.Persistence;

/// <summary>
/// (<see cref="SkillId"/>, <see cref="Value"/>, <see cref="Max"/>) tuple
/// sourced from the <c>character_skills</c> table.
/// </summary>
/// <param name="SkillId">Cmangos <c>character_skills.skill</c> id.</param>
/// <param name="Value">Current skill level.</param>
/// <param name="Max">Skill cap.</param>
public sealed record CharacterSkillEntry(int SkillId, int Value, int Max);
