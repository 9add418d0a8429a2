namespace EvdaNix.Api.Application.Abstractions.Persistence;

/// <summary>
/// Represents an arena team record.
/// </summary>
/// <param name="TeamId">The team identifier.</param>
/// <param name="Name">The team name.</param>
/// <param name="CaptainGuid">The captain's character GUID.</param>
/// <param name="Type">The arena type.</param>
/// <param name="Rating">The current arena rating.</param>
/// <param name="SeasonGames">The number of games played this season.</param>
/// <param name="SeasonWins">The number of wins this season.</param>
/// <param name="WeekGames">The number of games played this week.</param>
/// <param name="WeekWins">The number of wins this week.</param>
/// <param name="Rank">The rank for this team.</param>
public sealed record ArenaTeamRecord(int TeamId, string Name, ulong CaptainGuid, int Type, int Rating, int SeasonGames, int SeasonWins, int WeekGames, int WeekWins, int Rank);
