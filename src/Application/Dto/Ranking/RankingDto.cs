using EvdaNix.Api.Application.Dto.Armory;

namespace EvdaNix.Api.Application.Dto.Ranking;

/// <summary>Ranking metrics available for an expansion.</summary>
public sealed class RankingMetricsDto
{
    public required string Expansion { get; init; }
    public required string ExpansionName { get; init; }
    public int MaxLevel { get; init; }

    public required IReadOnlyList<RankingMetricDto> Metrics { get; init; }
}

/// <summary>One metric, and why it is unavailable on the expansion when it is.</summary>
public sealed class RankingMetricDto
{
    public required string Key { get; init; }
    public required string Name { get; init; }
    public required string Scope { get; init; }
    public string ValueLabel { get; init; } = string.Empty;
    public bool Available { get; init; }
    public string Unavailable { get; init; } = string.Empty;
}

/// <summary>One row of a character ranking, tagged with its rank.</summary>
public sealed class RankingCharacterEntryDto
{
    public required int Rank { get; init; }
    public required ArmoryCharacterBriefDto Character { get; init; }

    /// <summary>Raw numeric value.</summary>
    public long Value { get; init; }

    /// <summary>Human-readable value text.</summary>
    public string ValueText { get; init; } = string.Empty;

    /// <summary>Money breakdown when the metric is money.</summary>
    public ArmoryMoneyDto? Money { get; init; }
}

/// <summary>One row of a guild ranking, tagged with its rank.</summary>
public sealed class RankingGuildEntryDto
{
    public required int Rank { get; init; }
    public required ArmoryGuildBriefListDto Guild { get; init; }
    public long Value { get; init; }
    public string ValueText { get; init; } = string.Empty;
}

/// <summary>One row of an arena-team ranking, tagged with its rank.</summary>
public sealed class RankingArenaEntryDto
{
    public required int Rank { get; init; }
    public required ArmoryArenaTeamDto Team { get; init; }
    public long Value { get; init; }
    public string ValueText { get; init; } = string.Empty;
}

/// <summary>A generic character ranking page.</summary>
public sealed class CharacterRankingDto
{
    public required string Expansion { get; init; }

    /// <summary>Short metric name.</summary>
    public required string Metric { get; init; }

    /// <summary>Human-readable metric title.</summary>
    public string MetricName { get; init; } = string.Empty;

    public required int Page { get; init; }
    public required int PageSize { get; init; }
    public required long Total { get; init; }
    public int TotalPages { get; init; }

    /// <summary>Unit label for the numeric value.</summary>
    public string ValueLabel { get; init; } = string.Empty;

    public required IReadOnlyList<RankingCharacterEntryDto> Entries { get; init; }

    public DateTimeOffset GeneratedAt { get; init; } = DateTimeOffset.UtcNow;
}

/// <summary>A guild ranking page.</summary>
public sealed class GuildRankingDto
{
    public required string Expansion { get; init; }
    public required string Metric { get; init; }
    public string MetricName { get; init; } = string.Empty;
    public required int Page { get; init; }
    public required int PageSize { get; init; }
    public required long Total { get; init; }
    public int TotalPages { get; init; }
    public string ValueLabel { get; init; } = string.Empty;

    public required IReadOnlyList<RankingGuildEntryDto> Entries { get; init; }

    public DateTimeOffset GeneratedAt { get; init; } = DateTimeOffset.UtcNow;
}

/// <summary>An arena-team ranking page for one bracket.</summary>
public sealed class ArenaRankingDto
{
    public required string Expansion { get; init; }

    /// <summary>Bracket size.</summary>
    public required int Bracket { get; init; }

    public required int Page { get; init; }
    public required int PageSize { get; init; }
    public required long Total { get; init; }
    public int TotalPages { get; init; }

    /// <summary>True when the displayed rating is derived.</summary>
    public bool RatingIsDerived { get; init; }

    public required IReadOnlyList<RankingArenaEntryDto> Entries { get; init; }

    public DateTimeOffset GeneratedAt { get; init; } = DateTimeOffset.UtcNow;
}

/// <summary>A single metric across every realm.</summary>
public sealed class RankingSummaryDto
{
    public required string Metric { get; init; }
    public string MetricName { get; init; } = string.Empty;

    public required IReadOnlyList<CharacterRankingDto> Realms { get; init; }

    public DateTimeOffset GeneratedAt { get; init; } = DateTimeOffset.UtcNow;
}

/// <summary>Optional filters applied to a ranking.</summary>
public sealed class RankingFilterDto
{
    public string? Faction { get; init; }
    public int? ClassId { get; init; }
    public int? RaceId { get; init; }
    public int? MinLevel { get; init; }
    public bool OnlineOnly { get; init; }
}
