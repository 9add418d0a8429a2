namespace EvdaNix.Api.Application.Abstractions.Persistence;

/// <summary>
/// (<see cref="AchievementId"/>, <see cref="EarnedAt"/>) tuple read
/// off the <c>character_achievement</c> table.
/// </summary>
/// <param name="AchievementId">Achievement ID.</param>
/// <param name="EarnedAt">UTC timestamp the achievement was unlocked, if known.</param>
public sealed record CharacterAchievementEntry(int AchievementId, DateTimeOffset? EarnedAt);
