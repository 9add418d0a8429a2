/*
 * Reads realm rows: all realms, those of one expansion, or a single realm by id or name. It also
 * gives per-realm character counts for an account.
 */
using EvdaNix.Api.Application.Constants;

namespace EvdaNix.Api.Application.Abstractions.Persistence;

public interface IRealmRepository
{
    Task<IReadOnlyList<RealmRecord>> GetAllAsync(CancellationToken ct = default);
    /// <summary>
    /// Returns null when no realm has this id.
    /// </summary>
    Task<RealmRecord?> GetByIdAsync(int realmId, CancellationToken ct = default);
    /// <summary>
    /// Returns only the realms tied to the given expansion, as a read-only list.
    /// </summary>
    Task<IReadOnlyList<RealmRecord>> GetByExpansionAsync(ExpansionKind expansion, CancellationToken ct = default);
    /// <summary>
    /// Name lookup that returns null when no realm matches.
    /// </summary>
    Task<RealmRecord?> FindByNameAsync(string name, CancellationToken ct = default);

    /// <summary>
    /// Returns a count of characters for each (realm, expansion) pair that hosts the given account.
    /// Used by the multi-realm character roster on the account page.
    /// </summary>
    Task<IReadOnlyList<RealmCharacterCount>> GetCharacterCountsAsync(int accountId, CancellationToken ct = default);
}
