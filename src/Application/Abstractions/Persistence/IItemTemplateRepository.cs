/*
 * Reads item templates for one expansion at a time, as single entries, as a bulk dictionary keyed
 * by entry, or as a filtered, paged search.
 */
using EvdaNix.Api.Application.Common;
using EvdaNix.Api.Application.Constants;

namespace EvdaNix.Api.Application.Abstractions.Persistence;

public interface IItemTemplateRepository
{
    /// <summary>
    /// Single-entry lookup that returns null when the entry does not exist in that expansion's
    /// data.
    /// </summary>
    Task<ItemTemplateRecord?> GetAsync(
        ExpansionKind expansion,
        int entry,
        CancellationToken ct = default);

    /// <summary>Bulk-resolves item templates per <paramref name="expansion"/>. Missing entries are simply absent.</summary>
    Task<IReadOnlyDictionary<int, ItemTemplateRecord>> GetManyAsync(
        ExpansionKind expansion,
        IReadOnlyCollection<int> entries,
        CancellationToken ct = default);

    /// <summary>
    /// Filtered search over one expansion's items. It is paged through PageRequest and returns the
    /// matching page with its paging data.
    /// </summary>
    Task<PagedResult<ItemTemplateRecord>> SearchAsync(
        ExpansionKind expansion,
        ItemSearchFilter filter,
        PageRequest page,
        CancellationToken ct = default);
}
