/*
 * Armory read contract: every lookup takes an ExpansionKind to choose whose data is read, plus a
 * character or guild name, numeric id, or search filter, and returns its DTO inside a Result
 * instead of throwing. GetCapabilities is the only synchronous member, and it returns its DTO
 * directly, with no Result. Searches and ladders take a PageRequest and yield a PagedResult. The
 * per-character section calls each return one DTO or one list.
 */
using EvdaNix.Api.Application.Common;
using EvdaNix.Api.Application.Constants;
using EvdaNix.Api.Application.Dto.Armory;
using EvdaNix.Api.Application.Abstractions.Persistence;

namespace EvdaNix.Api.Application.Abstractions.Services;

public interface IArmoryService
{
    ArmoryCapabilitiesDto GetCapabilities(ExpansionKind expansion);

    Task<Result<ArmoryProfileDto>> GetProfileAsync(ExpansionKind expansion, string name, CancellationToken ct = default);
    Task<Result<ArmoryCharacterDto>> GetCharacterAsync(ExpansionKind expansion, string name, CancellationToken ct = default);
    Task<Result<ArmoryEquipmentDto>> GetEquipmentAsync(ExpansionKind expansion, string name, CancellationToken ct = default);
    Task<Result<ArmoryTalentsDto>> GetTalentsAsync(ExpansionKind expansion, string name, CancellationToken ct = default);
    /// <summary>
    /// includeAll defaults to false, so a caller that leaves it out gets the default set and not
    /// the full one.
    /// </summary>
    Task<Result<ArmoryAchievementsDto>> GetAchievementsAsync(ExpansionKind expansion, string name, bool includeAll = false, CancellationToken ct = default);
    Task<Result<IReadOnlyList<ArmoryReputationDto>>> GetReputationsAsync(ExpansionKind expansion, string name, CancellationToken ct = default);
    Task<Result<IReadOnlyList<ArmorySkillDto>>> GetSkillsAsync(ExpansionKind expansion, string name, CancellationToken ct = default);
    Task<Result<IReadOnlyList<ArmoryCurrencyDto>>> GetCurrenciesAsync(ExpansionKind expansion, string name, CancellationToken ct = default);
    Task<Result<ArmoryPvpDto>> GetPvpAsync(ExpansionKind expansion, string name, CancellationToken ct = default);
    Task<Result<IReadOnlyList<ArmoryEquipmentSetDto>>> GetEquipmentSetsAsync(ExpansionKind expansion, string name, CancellationToken ct = default);
    Task<Result<IReadOnlyList<ArmoryArtifactDto>>> GetArtifactsAsync(ExpansionKind expansion, string name, CancellationToken ct = default);
    Task<Result<ArmoryRenderDto>> GetRenderAsync(ExpansionKind expansion, string name, CancellationToken ct = default);

    Task<Result<ArmoryGuildDto>> GetGuildAsync(ExpansionKind expansion, string name, CancellationToken ct = default);
    /// <summary>
    /// Returns the same DTO as GetGuildAsync but is keyed by numeric guild id instead of name.
    /// </summary>
    Task<Result<ArmoryGuildDto>> GetGuildByIdAsync(ExpansionKind expansion, int guildId, CancellationToken ct = default);

    Task<Result<PagedResult<ArmoryCharacterBriefDto>>> SearchCharactersAsync(
        ExpansionKind expansion, CharacterSearchFilter filter, PageRequest page, CancellationToken ct = default);

    Task<Result<IReadOnlyList<ArmoryCharacterBriefDto>>> GetAccountCharactersAsync(
        ExpansionKind expansion, int accountId, CancellationToken ct = default);

    Task<Result<PagedResult<ArmoryGuildBriefListDto>>> SearchGuildsAsync(
        ExpansionKind expansion, string nameFragment, PageRequest page, CancellationToken ct = default);

    /// <summary>
    /// bracket is a plain int here, so any range check happens behind this interface.
    /// </summary>
    Task<Result<PagedResult<ArmoryArenaTeamDto>>> GetArenaLadderAsync(
        ExpansionKind expansion, int bracket, PageRequest page, CancellationToken ct = default);

    Task<Result<IReadOnlyList<ArmoryArenaMemberDto>>> GetArenaTeamAsync(
        ExpansionKind expansion, int teamId, CancellationToken ct = default);

    /// <summary>
    /// This is the only member without an ExpansionKind. It returns a single flat list of briefs,
    /// not one list per expansion.
    /// </summary>
    Task<Result<IReadOnlyList<ArmoryCharacterBriefDto>>> FindEverywhereAsync(string name, CancellationToken ct = default);
}
