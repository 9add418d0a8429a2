/*
 * Serves game leaderboards by checking the expansion slug in the route, packing query values into
 * filter and paging objects, and handing them to the ranking service. Every action except Metrics
 * awaits one service call and sends its Result through Map. Map turns the result into an
 * ApiResponse and picks the status through StatusFor. Every action that takes an expansion rejects
 * an unknown slug with 400 before the service is called. Top has no expansion segment, so it skips
 * that check.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using EvdaNix.Api.Application.Abstractions.Services;
using EvdaNix.Api.Application.Common;
using EvdaNix.Api.Application.Constants;
using EvdaNix.Api.Application.Dto.Ranking;

namespace EvdaNix.Api.Presentation.Controllers;

/// <summary>
/// Rankings: the best characters, the best guilds, the arena ladders and summaries per metric.
/// </summary>
[ApiController]
[AllowAnonymous]
[Route("api/rankings")]
[Produces("application/json")]
[EnableRateLimiting("public-read")]
public sealed class RankingController : ControllerBase
{
    private readonly IRankingService _rankings;

    public RankingController(IRankingService rankings) => _rankings = rankings;

    /// <summary>The metrics an expansion can rank by.</summary>
    [HttpGet("{expansion}/metrics")]
    [ProducesResponseType(typeof(ApiResponse<RankingMetricsDto>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse<RankingMetricsDto>), StatusCodes.Status400BadRequest)]
    public IActionResult Metrics(string expansion)
    {
        // Metrics is the only synchronous action. It does no checking beyond the slug, and
        // whatever GetMetrics returns is wrapped as a 200 response.
        if (!ExpansionKindExtensions.TryParseSlug(expansion, out var kind))
            return BadRequest(ApiResponse<RankingMetricsDto>.Fail(
                StatusCodes.Status400BadRequest, "EXPANSION_INVALID", UnknownExpansion(expansion)));

        return Ok(ApiResponse<RankingMetricsDto>.Ok(_rankings.GetMetrics(kind)));
    }

    /// <summary>Characters, best first under a metric.</summary>
    [HttpGet("{expansion}/characters/{metric}")]
    [ProducesResponseType(typeof(ApiResponse<CharacterRankingDto>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse<CharacterRankingDto>), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ApiResponse<CharacterRankingDto>), StatusCodes.Status501NotImplemented)]
    [ProducesResponseType(typeof(ApiResponse<CharacterRankingDto>), StatusCodes.Status503ServiceUnavailable)]
    public async Task<IActionResult> Characters(
        string expansion,
        string metric,
        [FromQuery] string? faction = null,
        [FromQuery] int? classId = null,
        [FromQuery] int? raceId = null,
        [FromQuery] int? minLevel = null,
        [FromQuery] bool onlineOnly = false,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 25,
        CancellationToken ct = default)
    {
        // The slug check comes first, so a bad expansion never produces a filter or reaches the
        // service.
        if (!ExpansionKindExtensions.TryParseSlug(expansion, out var kind))
            return BadRequest(ApiResponse<CharacterRankingDto>.Fail(
                StatusCodes.Status400BadRequest, "EXPANSION_INVALID", UnknownExpansion(expansion)));

        // Query values are copied as sent. Faction stays a raw string, and no range check is
        // applied to the class, race or level ids here.
        var filter = new RankingFilterDto
        {
            Faction = faction,
            ClassId = classId,
            RaceId = raceId,
            MinLevel = minLevel,
            OnlineOnly = onlineOnly,
        };

        // Page and pageSize are not bounded in this method. With the defaults a request asks for
        // page 1 of 25, but page=0 or pageSize=10000 reaches the service exactly as sent.
        var result = await _rankings
            .GetCharacterRankingAsync(kind, metric, filter, new PageRequest { Page = page, PageSize = pageSize }, ct)
            .ConfigureAwait(false);

        return Map(result);
    }

    /// <summary>Guilds, best first.</summary>
    [HttpGet("{expansion}/guilds")]
    [ProducesResponseType(typeof(ApiResponse<GuildRankingDto>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse<GuildRankingDto>), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ApiResponse<GuildRankingDto>), StatusCodes.Status503ServiceUnavailable)]
    public async Task<IActionResult> Guilds(
        string expansion,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 25,
        CancellationToken ct = default)
    {
        // The guild ranking takes no metric or filter. Only the expansion and paging shape its
        // request.
        if (!ExpansionKindExtensions.TryParseSlug(expansion, out var kind))
            return BadRequest(ApiResponse<GuildRankingDto>.Fail(
                StatusCodes.Status400BadRequest, "EXPANSION_INVALID", UnknownExpansion(expansion)));

        var result = await _rankings
            .GetGuildRankingAsync(kind, new PageRequest { Page = page, PageSize = pageSize }, ct)
            .ConfigureAwait(false);

        return Map(result);
    }

    /// <summary>One arena ladder.</summary>
    [HttpGet("{expansion}/arena/{bracket:int}")]
    [ProducesResponseType(typeof(ApiResponse<ArenaRankingDto>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse<ArenaRankingDto>), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ApiResponse<ArenaRankingDto>), StatusCodes.Status501NotImplemented)]
    [ProducesResponseType(typeof(ApiResponse<ArenaRankingDto>), StatusCodes.Status503ServiceUnavailable)]
    public async Task<IActionResult> Arena(
        string expansion,
        int bracket,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 25,
        CancellationToken ct = default)
    {
        // The bracket comes from an int-constrained route segment, so a non-numeric bracket
        // matches no action. Any integer is passed on, and this method does not check it against
        // real brackets.
        if (!ExpansionKindExtensions.TryParseSlug(expansion, out var kind))
            return BadRequest(ApiResponse<ArenaRankingDto>.Fail(
                StatusCodes.Status400BadRequest, "EXPANSION_INVALID", UnknownExpansion(expansion)));

        var result = await _rankings
            .GetArenaRankingAsync(kind, bracket, new PageRequest { Page = page, PageSize = pageSize }, ct)
            .ConfigureAwait(false);

        return Map(result);
    }

    /// <summary>A summary of the leaders under a metric.</summary>
    [HttpGet("top/{metric}")]
    [ProducesResponseType(typeof(ApiResponse<RankingSummaryDto>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse<RankingSummaryDto>), StatusCodes.Status400BadRequest)]
    public async Task<IActionResult> Top(string metric, [FromQuery] int take = 10, CancellationToken ct = default)
    {
        // Metric and take go straight to the service with no expansion and no checks. Take
        // defaults to 10 when the query leaves it out.
        var result = await _rankings.GetSummaryAsync(metric, take, ct).ConfigureAwait(false);
        return Map(result);
    }

    /// <summary>
    /// This has the same shape as the realm controller's Map, but the fallbacks differ. A failure
    /// with a null Code is sent as 400 with RANKING_ERROR. A null Error falls back to the fixed
    /// message.
    /// </summary>
    private IActionResult Map<T>(Result<T> r)
    {
        if (r.IsSuccess)
            return Ok(ApiResponse<T>.Ok(r.Value!));

        var status = StatusFor(r.Code);
        return StatusCode(status, ApiResponse<T>.Fail(status, r.Code ?? "RANKING_ERROR",
            r.Error ?? "The ranking could not be produced."));
    }

    /// <summary>
    /// Example: NOT_SUPPORTED gives 501, and RANKING_UNREACHABLE gives 503. Codes not listed here
    /// fall to 400, and that includes null and realm codes such as REALM_NOT_FOUND.
    /// </summary>
    private static int StatusFor(string? code) => code switch
    {
        "NOT_SUPPORTED" => StatusCodes.Status501NotImplemented,
        "EXPANSION_DISABLED"
            or "RANKING_UNREACHABLE" => StatusCodes.Status503ServiceUnavailable,
        _ => StatusCodes.Status400BadRequest,
    };

    /// <summary>
    /// All four slug checks share this text. The list of accepted slugs is fixed in the string and
    /// is not read from TryParseSlug, so a slug added to the parser would not appear in this
    /// message.
    /// </summary>
    private static string UnknownExpansion(string slug) =>
        $"'{slug}' is not a known realm. Use tbc, wotlk, cata, mop or legion.";
}
