/*
 * Init-only snapshot of one guild's stored data: Id and Name must be set at creation, and the
 * other members default to zero, null or empty strings.
 */
namespace EvdaNix.Api.Application.Abstractions.Persistence;

using System;

public sealed class GuildRecord
{
    public required int Id { get; init; }

    public required string Name { get; init; }

    public ulong LeaderGuid { get; init; }

    public string LeaderName { get; init; } = string.Empty;

    public string Info { get; init; } = string.Empty;

    public string Motd { get; init; } = string.Empty;

    public int EmblemStyle { get; init; }

    public int EmblemColor { get; init; }

    public int BorderStyle { get; init; }

    public int BorderColor { get; init; }

    public int BackgroundColor { get; init; }

    public DateTimeOffset? CreatedAt { get; init; }

    public long BankMoney { get; init; }

    /// <summary>
    /// Level and Experience are nullable, so a missing value stays null and is not confused with a
    /// level or experience of zero.
    /// </summary>
    public int? Level { get; init; }

    public long? Experience { get; init; }

    public int MemberCount { get; init; }
}
