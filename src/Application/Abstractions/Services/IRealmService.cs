/*
 * Realm lookups by id, expansion or name, plus status checks. includeHidden defaults to false and
 * includeCounts to true, so a bare GetAllAsync lists only non-hidden realms and includes counts.
 */
using EvdaNix.Api.Application.Common;
using EvdaNix.Api.Application.Constants;
using EvdaNix.Api.Application.Dto.Realm;

namespace EvdaNix.Api.Application.Abstractions.Services;

public interface IRealmService
{
    Task<Result<RealmListDto>> GetAllAsync(
        bool includeHidden = false, bool includeCounts = true, CancellationToken ct = default);

    Task<Result<RealmDto>> GetByIdAsync(int realmId, CancellationToken ct = default);

    Task<Result<RealmDto>> GetByExpansionAsync(ExpansionKind expansion, CancellationToken ct = default);

    Task<Result<RealmDto>> FindByNameAsync(string name, CancellationToken ct = default);

    /// <summary>One probe per realm.</summary>
    Task<Result<IReadOnlyList<RealmStatusDto>>> GetStatusAsync(
        bool probeWorldServer = true, CancellationToken ct = default);

    /// <summary>
    /// Same probeWorldServer default as GetStatusAsync, but for a single realm picked by id.
    /// </summary>
    Task<Result<RealmStatusDto>> GetStatusByIdAsync(
        int realmId, bool probeWorldServer = true, CancellationToken ct = default);
}
