/*
 * Ranking reads: GetMetrics synchronously lists an expansion's metrics, and
 * GetCharacterRankingAsync takes one of them as a string. Guild and arena rankings are paged per
 * expansion.
 */
using EvdaNix.Api.Application.Common;
using EvdaNix.Api.Application.Constants;
using EvdaNix.Api.Application.Dto.Ranking;

namespace EvdaNix.Api.Application.Abstractions.Services;

public interface IRankingService
{
    RankingMetricsDto GetMetrics(ExpansionKind expansion);

    Task<Result<CharacterRankingDto>> GetCharacterRankingAsync(
        ExpansionKind expansion, string metric, RankingFilterDto filter, PageRequest page,
        CancellationToken ct = default);

    Task<Result<GuildRankingDto>> GetGuildRankingAsync(
        ExpansionKind expansion, PageRequest page, CancellationToken ct = default);

    Task<Result<ArenaRankingDto>> GetArenaRankingAsync(
        ExpansionKind expansion, int bracket, PageRequest page, CancellationToken ct = default);

    /// <summary>
    /// Takes no ExpansionKind, and take defaults to 10 entries.
    /// </summary>
    Task<Result<RankingSummaryDto>> GetSummaryAsync(
        string metric, int take = 10, CancellationToken ct = default);
}
