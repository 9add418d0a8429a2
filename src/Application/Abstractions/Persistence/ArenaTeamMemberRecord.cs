/*
 * Immutable record of one team member's weekly and season games, wins and rating.
 */
namespace EvdaNix.Api.Application.Abstractions.Persistence;





public sealed record ArenaTeamMemberRecord(
    int TeamId,
    ulong Guid,
    string Name,
    int WeekGames,
    int WeekWins,
    int SeasonGames,
    int SeasonWins,
    int PersonalRating);
