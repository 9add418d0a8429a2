namespace EvdaNix.Api.Application.Abstractions.Persistence;

/// <summary>One guild roster row.</summary>
/// <param name="Guid">Character GUID.</param>
/// <param name="Name">Character name.</param>
/// <param name="Rank">Rank index.</param>
/// <param name="RankName">Rank name.</param>
/// <param name="Level">Character level.</param>
/// <param name="ClassId">Class id.</param>
/// <param name="RaceId">Race id.</param>
/// <param name="Gender">Gender.</param>
/// <param name="Online">Whether the character is currently logged in.</param>
/// <param name="LastSeen">Last-seen timestamp.</param>
/// <param name="PublicNote">Public note.</param>
/// <param name="OfficerNote">Officer note.</param>
/// <param name="AchievementPoints">Achievement points.</param>
public sealed record GuildMemberRecord(
    ulong Guid,
    string Name,
    int Rank,
    string RankName,
    int Level,
    int ClassId,
    int RaceId,
    int Gender,
    bool Online,
    DateTimeOffset? LastSeen,
    string? PublicNote,
    string? OfficerNote,
    int AchievementPoints);
