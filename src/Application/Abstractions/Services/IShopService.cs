/*
 * Shop front: catalog, category and product reads are localized by a locale string, PurchaseAsync
 * carries everything in a single request object, and purchase history is paged per account.
 */
using EvdaNix.Api.Application.Common;
using EvdaNix.Api.Application.Constants;
using EvdaNix.Api.Application.Dto.Shop;

namespace EvdaNix.Api.Application.Abstractions.Services;

public interface IShopService
{
    /// <summary>
    /// All catalog filters arrive in one ShopCatalogQuery and not as separate parameters.
    /// </summary>
    Task<Result<ShopCatalogDto>> GetCatalogAsync(ShopCatalogQuery query, CancellationToken ct = default);

    Task<Result<IReadOnlyList<ShopCategoryDto>>> GetCategoriesAsync(
        ExpansionKind expansion, string locale, CancellationToken ct = default);

    /// <summary>
    /// A product id alone is not enough; the expansion is required too.
    /// </summary>
    Task<Result<ShopProductDto>> GetProductAsync(
        ExpansionKind expansion, int productId, string locale, CancellationToken ct = default);

    Task<Result<ShopPurchaseResultDto>> PurchaseAsync(
        ShopPurchaseRequest request, CancellationToken ct = default);

    Task<Result<PagedResult<ShopHistoryEntryDto>>> GetHistoryAsync(
        int accountId, string locale, PageRequest page, CancellationToken ct = default);
}
