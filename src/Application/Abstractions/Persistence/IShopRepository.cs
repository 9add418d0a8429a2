/*
 * Backs the points shop. Catalog reads are scoped by realm id and locale, and each purchase writes
 * several records. InsertHistoryAsync returns an id that MarkHistoryDeliveredAsync or
 * MarkHistoryReturnedAsync later update, so the caller must keep that id until delivery is
 * resolved. An audit row and a per-product statistic are written through separate calls. Boost
 * packs are read by expansion, tier and class.
 */
using EvdaNix.Api.Application.Common;

namespace EvdaNix.Api.Application.Abstractions.Persistence;

public interface IShopRepository
{
    /// <summary>Idempotently creates the <c>evdanix_shop_*</c> tables. API-owned (unlike the WoW ones).</summary>
    Task EnsureSchemaAsync(CancellationToken ct = default);

    /// <summary>
    /// Scoped by realm id and locale together, so a result for one pair says nothing about another.
    /// </summary>
    Task<IReadOnlyList<ShopCategoryRecord>> GetCategoriesAsync(int realmId, string locale, CancellationToken ct = default);

    /// <summary>
    /// All filter, scope and paging input travels in one ShopProductQuery, and results come back as
    /// a PagedResult.
    /// </summary>
    Task<PagedResult<ShopProductRecord>> GetProductsAsync(
        ShopProductQuery query,
        CancellationToken ct = default);

    /// <summary>
    /// Returns null when the product is absent for that realm, using the same realm and locale
    /// scoping as the catalog.
    /// </summary>
    Task<ShopProductRecord?> GetProductAsync(int productId, int realmId, string locale, CancellationToken ct = default);

    /// <summary>Inserts a history row and returns its generated id.</summary>
    Task<long> InsertHistoryAsync(ShopHistoryInsert entry, CancellationToken ct = default);

    /// <summary>
    /// Takes the id returned by InsertHistoryAsync; only one of this call and
    /// MarkHistoryReturnedAsync describes a purchase's final outcome.
    /// </summary>
    Task MarkHistoryDeliveredAsync(long id, CancellationToken ct = default);
    Task MarkHistoryReturnedAsync(long id, CancellationToken ct = default);

    Task InsertPurchaseHistoryAsync(ShopPurchaseAudit audit, CancellationToken ct = default);
    /// <summary>
    /// Records quantity against the product and realm pair, kept apart from the per-account
    /// history.
    /// </summary>
    Task RecordPurchaseStatisticAsync(int productId, int realmId, int quantity, CancellationToken ct = default);

    Task<PagedResult<ShopHistoryRecord>> GetAccountHistoryAsync(
        int accountId,
        string locale,
        PageRequest page,
        CancellationToken ct = default);

    /// <summary>Boost pack items for a given (expansion, tier, class). Used when a BOOST purchase is resolved.</summary>
    Task<IReadOnlyList<BoostPackItem>> GetBoostPackAsync(int expansion, int tier, int classId, CancellationToken ct = default);

    /// <summary>Picks one random active extra entry of the given kind, or null if none exist.</summary>
    Task<BoostPackItem?> GetRandomBoostExtraAsync(int expansion, int kind, CancellationToken ct = default);
}
