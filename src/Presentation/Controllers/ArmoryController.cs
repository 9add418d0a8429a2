/*
 * Serves read-only GET endpoints under api/armory for character, guild and arena data, all under
 * the "public-read" rate-limit policy. Each expansion-scoped action passes its route slug and a
 * lambda to RunAsync. RunAsync turns the slug into an ExpansionKind through ResolveExpansion,
 * which parses it and then checks that the kind is enabled on the connection factory, and only
 * then calls the IArmoryService method. Every outcome, success or failure, goes through Map, which
 * wraps it in an ApiResponse and takes the HTTP status from StatusFor according to the error code.
 * Find takes no expansion and hands the service result straight to Map. Capabilities resolves
 * inline because its service call returns a plain DTO.
 */
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using EvdaNix.Api.Application.Abstractions.Persistence;
using EvdaNix.Api.Application.Abstractions.Services;
using EvdaNix.Api.Application.Common;
using EvdaNix.Api.Application.Constants;
using EvdaNix.Api.Application.Dto.Armory;
using EvdaNix.Api.Infrastructure.Persistence;

namespace EvdaNix.Api.Presentation.Controllers
{
    /// <summary>
    /// Character profile endpoints. Every lookup is selected by the {expansion} route segment and bound to that
    /// expansion's database connection.
    ///
    /// Errors follow the project's Result/ApiResponse convention: a failed Result is returned as an ApiResponse
    /// carrying the error code and message, with the HTTP status chosen by StatusFor.
    /// </summary>
    [ApiController]
    [Route("api/armory")]
    [EnableRateLimiting("public-read")]
    public sealed class ArmoryController : ControllerBase
    {
        /// <summary>
        /// Service that performs every lookup; each call except FindEverywhereAsync receives the
        /// ExpansionKind already resolved by this controller.
        /// </summary>
        private readonly IArmoryService _armory;
        /// <summary>
        /// Used here only to read EnabledExpansions, the set ResolveExpansion checks a parsed slug
        /// against.
        /// </summary>
        private readonly IExpansionConnectionFactory _factory;

        /// <summary>
        /// Both dependencies come from ASP.NET Core's constructor injection when the controller is
        /// activated per request.
        /// </summary>
        public ArmoryController(IArmoryService armory, IExpansionConnectionFactory factory)
        {
            _armory = armory;
            _factory = factory;
        }

        // Route constraint intentionally omitted from the {expansion} pattern so an unknown segment yields our own
        // structured EXPANSION_INVALID error rather than a framework route miss.

        // ---------------------------------------------------------------- service / discovery

        /// <summary>Which armory aspects an enabled expansion supports.</summary>
        [HttpGet("{expansion}/capabilities")]
        [ProducesResponseType(typeof(ApiResponse<ArmoryCapabilitiesDto>), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ApiResponse<ArmoryCapabilitiesDto>), StatusCodes.Status404NotFound)]
        public IActionResult Capabilities(string expansion)
        {
            // Runs the same parse-then-enabled check as RunAsync, written inline because
            // GetCapabilities is synchronous and returns no Result.
            Result<ExpansionKind> resolved = ResolveExpansion(expansion);
            // Re-types the ExpansionKind failure as Result<ArmoryCapabilitiesDto> with the same
            // code and message, so the error body matches the endpoint's declared type; an
            // unparseable slug ends here as EXPANSION_INVALID and a 404.
            if (!resolved.IsSuccess) return Map(Result.Fail<ArmoryCapabilitiesDto>(resolved.Code, resolved.Error));
            // The DTO is wrapped in Result.Ok, so once the expansion resolves this action always
            // answers 200.
            return Map(Result.Ok(_armory.GetCapabilities(resolved.Value)));
        }

        /// <summary>Find a character by name across every enabled expansion.</summary>
        [HttpGet("find/{name}")]
        [ProducesResponseType(typeof(ApiResponse<IReadOnlyList<ArmoryCharacterBriefDto>>), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ApiResponse<IReadOnlyList<ArmoryCharacterBriefDto>>), StatusCodes.Status400BadRequest)]
        public async Task<IActionResult> Find(string name, CancellationToken ct) =>
            Map(await _armory.FindEverywhereAsync(name, ct));

        // ---------------------------------------------------------------- character aspects

        /// <summary>Whole-profile aggregation.</summary>
        [HttpGet("{expansion}/character/{name}")]
        [ProducesResponseType(typeof(ApiResponse<ArmoryProfileDto>), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ApiResponse<ArmoryProfileDto>), StatusCodes.Status404NotFound)]
        public Task<IActionResult> Profile(string expansion, string name, CancellationToken ct) =>
            RunAsync(expansion, k => _armory.GetProfileAsync(k, name, ct));

        /// <summary>Header card for a character.</summary>
        [HttpGet("{expansion}/character/{name}/summary")]
        [ProducesResponseType(typeof(ApiResponse<ArmoryCharacterDto>), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ApiResponse<ArmoryCharacterDto>), StatusCodes.Status404NotFound)]
        public Task<IActionResult> Summary(string expansion, string name, CancellationToken ct) =>
            RunAsync(expansion, k => _armory.GetCharacterAsync(k, name, ct));

        /// <summary>Worn gear.</summary>
        [HttpGet("{expansion}/character/{name}/equipment")]
        [ProducesResponseType(typeof(ApiResponse<ArmoryEquipmentDto>), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ApiResponse<ArmoryEquipmentDto>), StatusCodes.Status404NotFound)]
        public Task<IActionResult> Equipment(string expansion, string name, CancellationToken ct) =>
            RunAsync(expansion, k => _armory.GetEquipmentAsync(k, name, ct));

        /// <summary>Talent tree and per-spec loadouts.</summary>
        [HttpGet("{expansion}/character/{name}/talents")]
        [ProducesResponseType(typeof(ApiResponse<ArmoryTalentsDto>), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ApiResponse<ArmoryTalentsDto>), StatusCodes.Status404NotFound)]
        public Task<IActionResult> Talents(string expansion, string name, CancellationToken ct) =>
            RunAsync(expansion, k => _armory.GetTalentsAsync(k, name, ct));

        /// <summary>Achievements plus component criteria; an expansion without them reports 501.</summary>
        [HttpGet("{expansion}/character/{name}/achievements")]
        [ProducesResponseType(typeof(ApiResponse<ArmoryAchievementsDto>), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ApiResponse<ArmoryAchievementsDto>), StatusCodes.Status501NotImplemented)]
        public Task<IActionResult> Achievements(string expansion, string name, CancellationToken ct,
            [FromQuery] bool includeAll = false) =>
            RunAsync(expansion, k => _armory.GetAchievementsAsync(k, name, includeAll, ct));

        /// <summary>Reputation standings.</summary>
        [HttpGet("{expansion}/character/{name}/reputations")]
        [ProducesResponseType(typeof(ApiResponse<IReadOnlyList<ArmoryReputationDto>>), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ApiResponse<IReadOnlyList<ArmoryReputationDto>>), StatusCodes.Status404NotFound)]
        public Task<IActionResult> Reputations(string expansion, string name, CancellationToken ct) =>
            RunAsync(expansion, k => _armory.GetReputationsAsync(k, name, ct));

        /// <summary>Skills.</summary>
        [HttpGet("{expansion}/character/{name}/skills")]
        [ProducesResponseType(typeof(ApiResponse<IReadOnlyList<ArmorySkillDto>>), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ApiResponse<IReadOnlyList<ArmorySkillDto>>), StatusCodes.Status404NotFound)]
        public Task<IActionResult> Skills(string expansion, string name, CancellationToken ct) =>
            RunAsync(expansion, k => _armory.GetSkillsAsync(k, name, ct));

        /// <summary>Currencies.</summary>
        [HttpGet("{expansion}/character/{name}/currencies")]
        [ProducesResponseType(typeof(ApiResponse<IReadOnlyList<ArmoryCurrencyDto>>), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ApiResponse<IReadOnlyList<ArmoryCurrencyDto>>), StatusCodes.Status501NotImplemented)]
        public Task<IActionResult> Currencies(string expansion, string name, CancellationToken ct) =>
            RunAsync(expansion, k => _armory.GetCurrenciesAsync(k, name, ct));

        /// <summary>PvP data for a character.</summary>
        [HttpGet("{expansion}/character/{name}/pvp")]
        [ProducesResponseType(typeof(ApiResponse<ArmoryPvpDto>), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ApiResponse<ArmoryPvpDto>), StatusCodes.Status404NotFound)]
        public Task<IActionResult> Pvp(string expansion, string name, CancellationToken ct) =>
            RunAsync(expansion, k => _armory.GetPvpAsync(k, name, ct));

        /// <summary>Saved equipment sets.</summary>
        [HttpGet("{expansion}/character/{name}/equipment-sets")]
        [ProducesResponseType(typeof(ApiResponse<IReadOnlyList<ArmoryEquipmentSetDto>>), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ApiResponse<IReadOnlyList<ArmoryEquipmentSetDto>>), StatusCodes.Status501NotImplemented)]
        public Task<IActionResult> EquipmentSets(string expansion, string name, CancellationToken ct) =>
            RunAsync(expansion, k => _armory.GetEquipmentSetsAsync(k, name, ct));

        /// <summary>Character-stored artifact progression.</summary>
        [HttpGet("{expansion}/character/{name}/artifacts")]
        [ProducesResponseType(typeof(ApiResponse<IReadOnlyList<ArmoryArtifactDto>>), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ApiResponse<IReadOnlyList<ArmoryArtifactDto>>), StatusCodes.Status501NotImplemented)]
        public Task<IActionResult> Artifacts(string expansion, string name, CancellationToken ct) =>
            RunAsync(expansion, k => _armory.GetArtifactsAsync(k, name, ct));

        /// <summary>Character composition payload for rendering.</summary>
        [HttpGet("{expansion}/character/{name}/render")]
        [ProducesResponseType(typeof(ApiResponse<ArmoryRenderDto>), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ApiResponse<ArmoryRenderDto>), StatusCodes.Status404NotFound)]
        public Task<IActionResult> Render(string expansion, string name, CancellationToken ct) =>
            RunAsync(expansion, k => _armory.GetRenderAsync(k, name, ct));

        // ---------------------------------------------------------------- player/social reads

        /// <summary>Paginated character search.</summary>
        [HttpGet("{expansion}/characters")]
        [ProducesResponseType(typeof(ApiResponse<PagedResult<ArmoryCharacterBriefDto>>), StatusCodes.Status200OK)]
        public Task<IActionResult> SearchCharacters(
            string expansion,
            CancellationToken ct,
            [FromQuery] string? name = null,
            [FromQuery] int? raceId = null,
            [FromQuery] int? classId = null,
            [FromQuery] int? gender = null,
            [FromQuery] int? minLevel = null,
            [FromQuery] int? maxLevel = null,
            [FromQuery] int? guildId = null,
            [FromQuery] string? faction = null,
            [FromQuery] bool onlineOnly = false,
            [FromQuery] CharacterSortOrder sort = CharacterSortOrder.LevelDesc,
            [FromQuery] int page = 1,
            [FromQuery] int pageSize = 25)
        {
            // The optional query values go into the filter as given. The faction text is not
            // stored as text: it becomes a set of race ids, and a blank or unrecognised faction
            // leaves RaceIds null.
            var filter = new CharacterSearchFilter
            {
                Name = name,
                RaceId = raceId,
                ClassId = classId,
                Gender = gender,
                MinLevel = minLevel,
                MaxLevel = maxLevel,
                GuildId = guildId,
                RaceIds = FactionRaceIds(faction),
                OnlineOnly = onlineOnly,
                IncludeDeleted = false, // soft-deleted characters stay out of search
                Sort = sort
            };
            // Page and pageSize reach the service exactly as bound, with defaults of 1 and 25 when
            // the query omits them; this action does no range checking.
            PageRequest paging = new() { Page = page, PageSize = pageSize };
            // The filter and paging objects are built before the slug is resolved, but the lambda
            // that uses them runs only if resolution succeeds.
            return RunAsync(expansion, k => _armory.SearchCharactersAsync(k, filter, paging, ct));
        }

        /// <summary>Guild by name.</summary>
        [HttpGet("{expansion}/guild/{name}")]
        [ProducesResponseType(typeof(ApiResponse<ArmoryGuildDto>), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ApiResponse<ArmoryGuildDto>), StatusCodes.Status404NotFound)]
        public Task<IActionResult> Guild(string expansion, string name, CancellationToken ct) =>
            RunAsync(expansion, k => _armory.GetGuildAsync(k, name, ct));

        /// <summary>Guild by guild id.</summary>
        [HttpGet("{expansion}/guild/id/{guildId:int}")]
        [ProducesResponseType(typeof(ApiResponse<ArmoryGuildDto>), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ApiResponse<ArmoryGuildDto>), StatusCodes.Status404NotFound)]
        public Task<IActionResult> GuildById(string expansion, int guildId, CancellationToken ct) =>
            RunAsync(expansion, k => _armory.GetGuildByIdAsync(k, guildId, ct));

        /// <summary>Paginated guild list.</summary>
        [HttpGet("{expansion}/guilds")]
        [ProducesResponseType(typeof(ApiResponse<PagedResult<ArmoryGuildBriefListDto>>), StatusCodes.Status200OK)]
        public Task<IActionResult> SearchGuilds(
            string expansion,
            CancellationToken ct,
            [FromQuery] string? name = null,
            [FromQuery] int page = 1,
            [FromQuery] int pageSize = 25)
        {
            // Same paging binding as the character search; name may be null and is passed on
            // unchanged.
            PageRequest paging = new() { Page = page, PageSize = pageSize };
            return RunAsync(expansion, k => _armory.SearchGuildsAsync(k, name, paging, ct));
        }

        /// <summary>Paginated arena ladder by bracket.</summary>
        [HttpGet("{expansion}/arena/{bracket:int}")]
        [ProducesResponseType(typeof(ApiResponse<PagedResult<ArmoryArenaTeamDto>>), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ApiResponse<PagedResult<ArmoryArenaTeamDto>>), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(ApiResponse<PagedResult<ArmoryArenaTeamDto>>), StatusCodes.Status501NotImplemented)]
        public Task<IActionResult> ArenaLadder(string expansion, int bracket, CancellationToken ct,
            [FromQuery] int page = 1, [FromQuery] int pageSize = 25)
        {
            // The route constraint only ensures bracket is an integer. Whether the bracket is
            // valid is left to the service, whose ARENA_BRACKET_INVALID code StatusFor maps to
            // 400.
            PageRequest paging = new() { Page = page, PageSize = pageSize };
            return RunAsync(expansion, k => _armory.GetArenaLadderAsync(k, bracket, paging, ct));
        }

        /// <summary>Arena team roster by team id.</summary>
        [HttpGet("{expansion}/arena/team/{teamId:int}")]
        [ProducesResponseType(typeof(ApiResponse<IReadOnlyList<ArmoryArenaMemberDto>>), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ApiResponse<IReadOnlyList<ArmoryArenaMemberDto>>), StatusCodes.Status404NotFound)]
        [ProducesResponseType(typeof(ApiResponse<IReadOnlyList<ArmoryArenaMemberDto>>), StatusCodes.Status501NotImplemented)]
        public Task<IActionResult> ArenaTeam(string expansion, int teamId, CancellationToken ct) =>
            RunAsync(expansion, k => _armory.GetArenaTeamAsync(k, teamId, ct));

        // ---------------------------------------------------------------- central Result -> HTTP mapping

        private Result<ExpansionKind> ResolveExpansion(string slug)
        {
            // Parsing comes first. An unknown slug stops here with EXPANSION_INVALID, and the
            // message echoes the raw input.
            if (!ExpansionKindExtensions.TryParseSlug(slug, out ExpansionKind kind))
                return Result.Fail<ExpansionKind>("EXPANSION_INVALID",
                    $"Unknown expansion '{slug}'. Valid values: tbc, wotlk, cata, mop, legion.");

            // Only a slug that parses reaches this check. The order keeps two cases apart: an
            // unknown name gives EXPANSION_INVALID and a 404, while a known but unconfigured
            // expansion gives EXPANSION_DISABLED and a 503. This message shows kind.ToUrlSlug()
            // rather than the raw input.
            if (!_factory.EnabledExpansions.Contains(kind))
                return Result.Fail<ExpansionKind>("EXPANSION_DISABLED",
                    $"Expansion '{kind.ToUrlSlug()}' has no database configured on this server.");

            // Success carries the parsed kind, which callers hand to the service unchanged.
            return Result.Ok(kind);
        }

        /// <summary>
        /// Shared path for every expansion-scoped action. T is the payload type of the service
        /// Result, so the failure branch can build an ApiResponse of the same T the endpoint
        /// declares.
        /// </summary>
        private async Task<IActionResult> RunAsync<T>(string expansion, Func<ExpansionKind, Task<Result<T>>> work)
        {
            // Resolution runs on every request; nothing is cached between calls.
            Result<ExpansionKind> resolved = ResolveExpansion(expansion);
            // The work delegate is invoked and awaited only on the success branch, so the service
            // never runs for an invalid or disabled expansion. A resolution failure is rebuilt as
            // Result<T> with its original code and message.
            return resolved.IsSuccess
                ? Map(await work(resolved.Value))
                : Map(Result.Fail<T>(resolved.Code, resolved.Error));
        }

        /// <summary>
        /// Converts any Result into an IActionResult. The service's error codes decide the status,
        /// and the body is always an ApiResponse of T.
        /// </summary>
        private IActionResult Map<T>(Result<T> r)
        {
            // Success always gives 200. The null-forgiving operator only silences the compiler; a
            // null Value is passed to ApiResponse.Ok unchanged.
            if (r.IsSuccess)
                return Ok(ApiResponse<T>.Ok(r.Value!));

            // The status is computed once and used both as the HTTP status and as statusCode
            // inside the body, so the two always agree.
            int status = StatusFor(r.Code);
            // A failure with no code or no message gets generic text. For example, a null Code
            // becomes "ARMORY_ERROR" in the body, and StatusFor(null) falls to the default arm,
            // giving 400.
            return StatusCode(status, ApiResponse<T>.Fail(
                statusCode: status,
                code: r.Code ?? "ARMORY_ERROR",
                message: r.Error ?? "The request could not be completed."));
        }

        /// <summary>
        /// Pure mapping from error code to HTTP status. Matching is exact and case-sensitive, so a
        /// code such as "not_supported" falls to the default 400, as do null and any code not
        /// listed. Adding a new not-found code needs its own arm here, or it will be reported as
        /// 400.
        /// </summary>
        private static int StatusFor(string? code) => code switch
        {
            "NOT_SUPPORTED" => StatusCodes.Status501NotImplemented,        // capability, not a missing record
            "EXPANSION_DISABLED" => StatusCodes.Status503ServiceUnavailable,
            "EXPANSION_INVALID" => StatusCodes.Status404NotFound,
            "CHARACTER_NOT_FOUND" => StatusCodes.Status404NotFound,
            "GUILD_NOT_FOUND" => StatusCodes.Status404NotFound,
            "ARENA_TEAM_NOT_FOUND" => StatusCodes.Status404NotFound,
            "NAME_INVALID" => StatusCodes.Status400BadRequest,
            "ARENA_BRACKET_INVALID" => StatusCodes.Status400BadRequest,
            _ => StatusCodes.Status400BadRequest
        };

        /// <summary>
        /// Faction name or team id -> the race ids of that team (1 = Alliance, 0 = Horde).
        /// An unparseable value is treated as no filter rather than an error.
        /// </summary>
        private static IReadOnlyCollection<int>? FactionRaceIds(string? faction)
        {
            // Null, empty or whitespace-only input means no faction filter, so the filter's
            // RaceIds stays null.
            if (string.IsNullOrWhiteSpace(faction)) return null;

            // Input is trimmed and lower-cased before matching. For example, " Horde " becomes
            // "horde" and maps to team 0, and "A" becomes "a" and maps to team 1; anything else
            // maps to the sentinel -1.
            int team = faction.Trim().ToLowerInvariant() switch
            {
                "alliance" or "a" or "1" => 1,
                "horde" or "h" or "0" => 0,
                _ => -1
            };
            // An unrecognised value such as "neutral" gives null, the same as omitting the
            // parameter, rather than an error.
            if (team < 0) return null;

            // Collects the Id of every race in WowStaticReference.Races whose TeamId equals the
            // chosen team. If no race matches, the result is an empty array, not null.
            return WowStaticReference.Races.Values
                .Where(r => r.TeamId == team)
                .Select(r => r.Id)
                .ToArray();
        }
    }
}
