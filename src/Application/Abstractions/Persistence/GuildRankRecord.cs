namespace EvdaNix.Api.Application.Abstractions.Persistence;

/// <summary>
/// Represents a guild rank record.
/// </summary>
public sealed record GuildRankRecord(int RankId, string Name, long Rights, long BankMoneyPerDay);
