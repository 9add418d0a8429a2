namespace EvdaNix.Api.Application.Abstractions.Persistence;

/// <summary>
/// (<see cref="CriteriaId"/>, <see cref="Counter"/>,
/// <see cref="UpdatedAt"/>, <see cref="Completed"/>) tuple read off
/// the <c>character_achievement_progress</c> table.
/// </summary>
/// <param name="CriteriaId">
/// <c>CriteriaDbc.ID</c> the counter is keyed against.
/// </param>
/// <param name="Counter">Progress counter.</param>
/// <param name="UpdatedAt">UTC timestamp of the last progress write.</param>
/// <param name="Completed">Whether the criterion is completed.</param>
public sealed record CharacterAchievementProgressEntry(int CriteriaId, long Counter, DateTimeOffset? UpdatedAt, bool Completed);
