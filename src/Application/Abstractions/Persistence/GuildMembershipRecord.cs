namespace EvdaNix.Api.Application.Abstractions.Persistence;

/// <summary>
/// Represents a guild membership record for a character.
/// </summary>
/// <param name="GuildId">The guild identifier.</param>
/// <param name="GuildName">The guild name.</param>
/// <param name="GuildLevel">The guild level.</param>
/// <param name="Rank">The character's rank index within the guild.</param>
/// <param name="RankName">The character's rank name.</param>
public sealed record GuildMembershipRecord(int GuildId, string GuildName, int? GuildLevel, int Rank, string RankName);
