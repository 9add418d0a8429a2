/*
 * Maps storefront HTTP requests onto IShopService and turns each service Result into an
 * ApiResponse envelope with a matching status code. Before calling the service, the read actions
 * parse the expansion slug and stop with a 404 if it is unknown. The account-bound actions instead
 * resolve the account id through the base class and stop with the failure it prepares. Every
 * service result then passes through ToResult, which picks the HTTP status from the result's error
 * code via StatusFor.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using EvdaNix.Api.Application.Abstractions.Services;
using EvdaNix.Api.Application.Common;
using EvdaNix.Api.Application.Constants;
using EvdaNix.Api.Application.Dto.Shop;

namespace EvdaNix.Api.Presentation.Controllers;

/// <summary>
/// Public storefront reads plus the session-gated purchase write. Reads are anonymous (a
/// visitor must see a price before opening an account) and sit behind the
/// <c>public-read</c> budget. Purchase stamps the resolved account id onto the request,
/// so the buyer is taken from the session rather than from the body.
/// </summary>
[ApiController]
[Route("api/shop")]
[Produces("application/json")]
[EnableRateLimiting("public-read")]
public sealed class ShopController : AuthenticatedControllerBase
{
    /// <summary>
    /// Injected service that every action delegates to; the controller holds no other state, so
    /// requests do not affect one another.
    /// </summary>
    private readonly IShopService _shop;

    public ShopController(IShopService shop)
    {
        _shop = shop;
    }

    /// <summary>A realm's active catalogue, optionally a category, type, faction or search at a time.</summary>
    [HttpGet("products")]
    [ProducesResponseType(typeof(ApiResponse<ShopCatalogDto>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse<ShopCatalogDto>), StatusCodes.Status404NotFound)]
    public async Task<IActionResult> Products(
        [FromQuery] string expansion = "wotlk",
        [FromQuery] int? category = null,
        [FromQuery] int? type = null,
        [FromQuery] int? faction = null,
        [FromQuery] string? search = null,
        [FromQuery] string? sort = "sort",
        [FromQuery] string? locale = null,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 25,
        [FromQuery] bool includeCategories = true,
        CancellationToken ct = default)
    {
        // The slug is parsed here rather than in the service, so an unrecognised value never
        // reaches GetCatalogAsync. It is answered with the EXPANSION_UNKNOWN code rather than any
        // SHOP_ code.
        if (!ExpansionKindExtensions.TryParseSlug(expansion, out var kind))
        {
            return UnknownExpansion<ShopCatalogDto>(expansion);
        }

        // Query values are passed through as given: page, pageSize and sort are not clamped or
        // checked here, so any range rules belong to the service. With no query string the request
        // means wotlk, page 1 of 25, sorted by "sort", with categories included.
        var result = await _shop.GetCatalogAsync(new ShopCatalogQuery
        {
            Expansion = kind,
            Locale = locale,
            CategoryId = category,
            Type = type,
            Faction = faction,
            Search = search,
            Sort = sort,
            Page = page,
            PageSize = pageSize,
            IncludeCategories = includeCategories,
        }, ct).ConfigureAwait(false);

        return ToResult(result);
    }

    /// <summary>One product in full.</summary>
    [HttpGet("products/{id:int}")]
    [ProducesResponseType(typeof(ApiResponse<ShopProductDto>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse<ShopProductDto>), StatusCodes.Status404NotFound)]
    public async Task<IActionResult> Product(
        int id,
        [FromQuery] string expansion = "wotlk",
        [FromQuery] string? locale = null,
        CancellationToken ct = default)
    {
        // Same slug gate as Products. A non-integer id never reaches this action, because the
        // {id:int} route constraint fails to match first.
        if (!ExpansionKindExtensions.TryParseSlug(expansion, out var kind))
        {
            return UnknownExpansion<ShopProductDto>(expansion);
        }

        var result = await _shop.GetProductAsync(kind, id, locale, ct).ConfigureAwait(false);
        return ToResult(result);
    }

    /// <summary>The storefront's category tree for a realm.</summary>
    [HttpGet("categories")]
    [ProducesResponseType(typeof(ApiResponse<IReadOnlyList<ShopCategoryDto>>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse<IReadOnlyList<ShopCategoryDto>>), StatusCodes.Status404NotFound)]
    public async Task<IActionResult> Categories(
        [FromQuery] string expansion = "wotlk",
        [FromQuery] string? locale = null,
        CancellationToken ct = default)
    {
        if (!ExpansionKindExtensions.TryParseSlug(expansion, out var kind))
        {
            return UnknownExpansion<IReadOnlyList<ShopCategoryDto>>(expansion);
        }

        // Categories are selected by realm and locale only; no paging or filtering is forwarded.
        var result = await _shop.GetCategoriesAsync(kind, locale, ct).ConfigureAwait(false);
        return ToResult(result);
    }

    /// <summary>
    /// Buys an item onto a character. Session-gated; the buyer is the signed-in account.
    /// </summary>
    [HttpPost("purchase")]
    [Authorize]
    [EnableRateLimiting("write")]
    [ProducesResponseType(typeof(ApiResponse<ShopPurchaseResultDto>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse<ShopPurchaseResultDto>), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ApiResponse<ShopPurchaseResultDto>), StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(typeof(ApiResponse<ShopPurchaseResultDto>), StatusCodes.Status402PaymentRequired)]
    [ProducesResponseType(typeof(ApiResponse<ShopPurchaseResultDto>), StatusCodes.Status409Conflict)]
    public async Task<IActionResult> Purchase([FromBody] ShopPurchaseRequest req, CancellationToken ct)
    {
        // When no account id can be resolved, the base class supplies the response to return. The
        // null-forgiving operator relies on failure being set whenever the call returns false.
        if (!TryGetAccountId<ShopPurchaseResultDto>(out var accountId, out var failure))
        {
            return failure!;
        }

        // Overwrites whatever AccountId the client put in the body. It must stay before
        // PurchaseAsync so the service sees the session's account, not a client-chosen one.
        req.AccountId = accountId;

        // This call runs under the write rate-limit policy declared on the method, which takes
        // precedence over the class-level public-read policy for this endpoint.
        var result = await _shop.PurchaseAsync(req, ct).ConfigureAwait(false);
        return ToResult(result);
    }

    /// <summary>The signed-in account's purchase history.</summary>
    [HttpGet("history")]
    [Authorize]
    [ProducesResponseType(typeof(ApiResponse<PagedResult<ShopHistoryEntryDto>>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse<PagedResult<ShopHistoryEntryDto>>), StatusCodes.Status401Unauthorized)]
    public async Task<IActionResult> History(
        [FromQuery] string? locale = null,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 25,
        CancellationToken ct = default)
    {
        // History declares no rate-limit attribute of its own, so it stays under the class's
        // public-read policy even though it requires sign-in.
        if (!TryGetAccountId<PagedResult<ShopHistoryEntryDto>>(out var accountId, out var failure))
        {
            return failure!;
        }

        // Only page and pageSize go into the PageRequest; locale is passed separately, and the
        // account id is the one resolved from the session.
        var result = await _shop.GetHistoryAsync(accountId, locale, new PageRequest
        {
            Page = page,
            PageSize = pageSize,
        }, ct).ConfigureAwait(false);

        return ToResult(result);
    }

    /// <summary>
    /// Uses the same ApiResponse envelope as ToResult but its own EXPANSION_UNKNOWN code, distinct
    /// from the service's SHOP_EXPANSION_INVALID, although both end as 404.
    /// </summary>
    private IActionResult UnknownExpansion<T>(string slug) =>
        StatusCode(StatusCodes.Status404NotFound, ApiResponse<T>.Fail(
            StatusCodes.Status404NotFound,
            "EXPANSION_UNKNOWN",
            $"'{slug}' is not a known realm. Use tbc, wotlk, cata, mop or legion."));

    /// <summary>
    /// On success, returns 200 with the value. On failure, StatusFor chooses one status that is
    /// used both for the HTTP response and inside the envelope, so the two agree.
    /// </summary>
    private IActionResult ToResult<T>(Result<T> r)
    {
        if (r.IsSuccess)
        {
            return Ok(ApiResponse<T>.Ok(r.Value));
        }

        var status = StatusFor(r.Code);
        // The fallbacks keep the envelope's code and message non-null when the service leaves them
        // unset. For example, a null code goes through StatusFor's default arm to 400 and is
        // reported as ERROR, while SHOP_INSUFFICIENT_FUNDS gives 402 and keeps its own code in the
        // body.
        return StatusCode(status, ApiResponse<T>.Fail(status, r.Code ?? "ERROR", r.Error ?? "The store could not complete that."));
    }

    // The codes the shop distinguishes, each on the status a client can act on
    // without parsing the message. Anything else is the catch-all 400.
    private static int StatusFor(string? code) => code switch
    {
        "SHOP_EXPANSION_INVALID" => StatusCodes.Status404NotFound,
        "SHOP_PRODUCT_NOT_FOUND" => StatusCodes.Status404NotFound,
        "SHOP_CHARACTER_NOT_FOUND" => StatusCodes.Status404NotFound,
        "SHOP_ORDER_NOT_FOUND" => StatusCodes.Status404NotFound,
        "SHOP_CHARACTER_NOT_OWNED" => StatusCodes.Status403Forbidden,
        "SHOP_INSUFFICIENT_FUNDS" => StatusCodes.Status402PaymentRequired,
        "SHOP_CHARACTER_ONLINE" => StatusCodes.Status409Conflict,
        "SHOP_ORDER_ALREADY_SETTLED" => StatusCodes.Status409Conflict,
        "SHOP_EXPANSION_DISABLED" => StatusCodes.Status503ServiceUnavailable,
        "SHOP_GATEWAY_DISABLED" => StatusCodes.Status503ServiceUnavailable,
        "SHOP_GATEWAY_ERROR" => StatusCodes.Status502BadGateway,
        "SHOP_REALM_UNMAPPED" => StatusCodes.Status500InternalServerError,
        "SHOP_PRODUCT_MISCONFIGURED" => StatusCodes.Status500InternalServerError,
        "SHOP_DELIVERY_FAILED" => StatusCodes.Status500InternalServerError,
        "SHOP_DELIVERY_UNSUPPORTED" => StatusCodes.Status501NotImplemented,
        "SHOP_WALLET_MISSING" => StatusCodes.Status409Conflict,
        _ => StatusCodes.Status400BadRequest,
    };
}
