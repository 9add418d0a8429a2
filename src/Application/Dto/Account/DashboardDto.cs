/*
 * The account panel's summary: the account and its wallet, the character counts per expansion,
 * and one row per expansion with its realm and whether its characters could be read.
 */
using EvdaNix.Api.Application.Constants;

namespace EvdaNix.Api.Application.Dto.Account;

public sealed class DashboardDto
{
    public int AccountId { get; init; }
    public string Username { get; init; } = string.Empty;
    public string Email { get; init; } = string.Empty;
    public int BattlenetAccountId { get; init; }
    public bool IsActive { get; init; }
    public DateTimeOffset JoinDate { get; init; }
    public string LastIp { get; init; } = string.Empty;
    public int ExpansionLevel { get; init; }

    public int Balance { get; init; }
    public string Currency { get; init; } = string.Empty;
    public int Karma { get; init; }
    public int Donated { get; init; }
    public int Dp { get; init; }
    public int Vp { get; init; }
    /// <summary>Label of the donated total: Player, Supporter, Veteran, Champion or Legend.</summary>
    public string Rank { get; init; } = string.Empty;

    public int TotalCharacters { get; init; }
    public int TbcCharacters { get; init; }
    public int WotlkCharacters { get; init; }
    public int CataCharacters { get; init; }
    public int MopCharacters { get; init; }
    public int LegionCharacters { get; init; }
    public IReadOnlyList<DashboardExpansionDto> Expansions { get; init; } = [];
    /// <summary>Slugs of enabled expansions whose characters could not be read.</summary>
    public IReadOnlyList<string> Unavailable { get; init; } = [];
    public DateTimeOffset GeneratedAt { get; init; }
}

public sealed class DashboardExpansionDto
{
    public ExpansionKind Expansion { get; init; }
    public string Slug { get; init; } = string.Empty;
    public string RealmName { get; init; } = string.Empty;
    public int RealmId { get; init; }
    public int GameBuild { get; init; }
    public bool Enabled { get; init; }
    public bool Online { get; init; }
    public int Characters { get; init; }
    public int MaxLevel { get; init; }
    public bool Available { get; init; }
}
