/*
 * Declares a catalog query of filters, search, sort and paging whose init-only properties take the
 * defaults below when a caller leaves them unset.
 */
using EvdaNix.Api.Application.Constants;

namespace EvdaNix.Api.Application.Abstractions.Services;

public sealed class ShopCatalogQuery
{
    public ExpansionKind Expansion { get; init; } = ExpansionKind.CATA;
    public string? Locale { get; init; }
    public int? CategoryId { get; init; }
    public int? Type { get; init; }
    public int? Faction { get; init; }
    public string? Search { get; init; }
    public string Sort { get; init; } = "sort";
    /// <summary>
    /// Nothing here bounds Page or PageSize, so zero or negative values pass through unchanged.
    /// </summary>
    public int Page { get; init; } = 1;
    public int PageSize { get; init; } = 25;
    public bool IncludeCategories { get; init; } = true;
}
