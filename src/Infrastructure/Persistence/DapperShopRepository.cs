/*
 * Reads and writes one game world's shop tables at a time with Dapper, over MySQL connections
 * opened separately for each call. Catalogue reads build their SQL from shared fragments: locale
 * fallback expressions, the realm-scoped join block and a discount subquery. Rows are then mapped
 * into records, and the discount is applied to the realm price in C#. A purchase is written to
 * store_history, and its returned id is later used to mark delivery or return; audit rows and
 * purchase counters are written alongside. EnsureSchemaAsync creates missing tables and adds newer
 * columns, so on a fresh database it must run before the other calls; boost pack lookups read
 * store_boost_pack.
 */
using System.Text;
using Dapper;
using Microsoft.Extensions.Logging;
using MySqlConnector;
using EvdaNix.Api.Application.Abstractions.Persistence;
using EvdaNix.Api.Application.Common;
using EvdaNix.Api.Application.Constants;

namespace EvdaNix.Api.Infrastructure.Persistence;

/// <summary>
/// Dapper over the shop tables - store_categories, store_category_locales,
/// store_category_realms, store_products, store_product_locales,
/// store_product_realms, store_statistics, store_discounts, store_history
/// and store_purchase_history.
///
/// Every product read is scoped to one realm through store_product_realms so
/// a multi realm install does not leak another realm's catalogue.
/// </summary>
public sealed class DapperShopRepository : IShopRepository
{
    /// <summary>
    /// Each public method opens its own connection from this factory and disposes it with await
    /// using. No connection or transaction is shared between calls, so the separate purchase writes
    /// below run as independent statements on separate connections.
    /// </summary>
    private readonly IExpansionConnectionFactory _factory;
    /// <summary>
    /// Used only by the schema code, to report each added column and the failure that
    /// EnsureSchemaAsync catches.
    /// </summary>
    private readonly ILogger<DapperShopRepository> _log;

    public DapperShopRepository(IExpansionConnectionFactory factory, ILogger<DapperShopRepository> log)
    {
        _factory = factory;
        _log = log;
    }

    // ---- locale column picking -------------------------------------------

    private static string ProductName(string locale) =>
        "COALESCE(NULLIF(pl.`" + locale + "`, ''), NULLIF(pl.`us`, ''), CAST(p.id AS CHAR))";

    /// <summary>
    /// Only the fa locale has its own description column; every other locale shares the single
    /// description column. For fa, an empty description_fa falls back to description, and a missing
    /// locale row yields '' rather than NULL. Example: description_fa '' and description 'Fast
    /// mount' give 'Fast mount'.
    /// </summary>
    private static string ProductDescription(string locale) =>
        locale == "fa"
            ? "COALESCE(NULLIF(pl.`description_fa`, ''), pl.`description`, '')"
            : "COALESCE(pl.`description`, '')";

    /// <summary>
    /// Fallback chain for a category name, read from the locale table alias: the locale column,
    /// then name_us, then the text Category followed by the id, e.g. 'Category 7'. NULLIF makes
    /// empty strings count as missing. The last step reads c.id, so the surrounding query must
    /// alias store_categories as c. The locale is spliced into a column name, so callers pass it
    /// through ShopLocales.Normalize first.
    /// </summary>
    private static string CategoryName(string locale, string alias) =>
        $"COALESCE(NULLIF({alias}.`name_{locale}`, ''), NULLIF({alias}.`name_us`, ''), CONCAT('Category ', c.id))";

    /// <summary>
    /// Same fallback order as the name, but it ends in an empty string instead of a generated
    /// label.
    /// </summary>
    private static string CategoryDescription(string locale, string alias) =>
        $"COALESCE(NULLIF({alias}.`description_{locale}`, ''), NULLIF({alias}.`description_us`, ''), '')";

    // ---- schema ------------------------------------------------------------

    /// <summary>
    /// Creates any shop table that is missing and adds the columns an older
    /// install lacks, so the application can run against whatever version of
    /// the tables is there.
    /// </summary>
    public async Task EnsureSchemaAsync(CancellationToken ct = default)
    {
        // Any failure is logged and swallowed so the application keeps running. Steps after the
        // failing one are skipped, while DDL that already ran stays applied, since MySQL commits
        // each DDL statement on its own.
        try
        {
            await using var c = await _factory.OpenAuthAsync(ct);

            // The base tables must exist before the column checks below, because AddColumnAsync
            // issues ALTER TABLE against them. On a fresh database the CREATE statements already
            // contain these columns, so every check below finds them and does nothing.
            await EnsureBaseTablesAsync(c, ct);

            // The AFTER clauses only choose where the new column is placed. They need ua, name_ua
            // and bonus to already exist in the older table.
            await AddColumnAsync(c, "store_product_locales", "fa",
                "varchar(255) NOT NULL DEFAULT '' AFTER `ua`", ct);
            await AddColumnAsync(c, "store_product_locales", "description",
                "varchar(512) NOT NULL DEFAULT ''", ct);
            await AddColumnAsync(c, "store_product_locales", "description_fa",
                "varchar(512) NOT NULL DEFAULT ''", ct);

            await AddColumnAsync(c, "store_category_locales", "name_fa",
                "varchar(255) NOT NULL DEFAULT '' AFTER `name_ua`", ct);
            await AddColumnAsync(c, "store_category_locales", "description_fa",
                "varchar(255) NOT NULL DEFAULT ''", ct);

            await AddColumnAsync(c, "store_products", "payload",
                "varchar(255) NOT NULL DEFAULT '' AFTER `bonus`", ct);

            // These three tables have no older layout to upgrade, so CREATE TABLE IF NOT EXISTS
            // alone is enough and rerunning it changes nothing.
            await ExecuteAsync(c, WalletTransactionsDdl, ct);
            await ExecuteAsync(c, PaymentOrdersDdl, ct);
            await ExecuteAsync(c, BoostPackDdl, ct);
        }
        catch (Exception ex)
        {
            _log.LogError(ex,
                "Shop schema check failed. Shop endpoints will not work until the migration is applied by hand.");
        }
    }

    /// <summary>
    /// Looks the column up in information_schema for the current schema and alters the table only
    /// when the column is absent, so this can run on every start. Table and column names are
    /// spliced into the statement because identifiers cannot be sent as parameters; every caller
    /// here passes constants.
    /// </summary>
    private async Task AddColumnAsync(MySqlConnection c, string table, string column, string definition,
        CancellationToken ct)
    {
        var present = await c.ExecuteScalarAsync<long>(
            new CommandDefinition("""
                SELECT COUNT(*)
                  FROM information_schema.columns
                 WHERE table_schema = DATABASE()
                   AND table_name = @Table
                   AND column_name = @Column
                """, new { Table = table, Column = column }, cancellationToken: ct));
        // A count of 0 means the column is missing. Any positive count means it already exists,
        // and nothing is altered or logged.
        if (present > 0)
        {
            return;
        }

        var sql = $"ALTER TABLE `{table}` ADD COLUMN `{column}` {definition}";
        await c.ExecuteAsync(new CommandDefinition(sql, cancellationToken: ct));
        _log.LogInformation("Shop migration: added {Table}.{Column}.", table, column);
    }

    /// <summary>
    /// Runs a statement that has no parameters; used for the fixed DDL strings below.
    /// </summary>
    private static Task ExecuteAsync(MySqlConnection c, string sql, CancellationToken ct) =>
        c.ExecuteAsync(new CommandDefinition(sql, cancellationToken: ct));

    /// <summary>
    /// Every statement is CREATE TABLE IF NOT EXISTS, so an existing table is left exactly as it
    /// is, columns included. That is why EnsureSchemaAsync still has to add newer columns
    /// separately.
    /// </summary>
    private async Task EnsureBaseTablesAsync(MySqlConnection c, CancellationToken ct)
    {
        await ExecuteAsync(c, StoreCategoriesDdl, ct);
        await ExecuteAsync(c, StoreCategoryLocalesDdl, ct);
        await ExecuteAsync(c, StoreCategoryRealmsDdl, ct);
        await ExecuteAsync(c, StoreDiscountsDdl, ct);
        await ExecuteAsync(c, StoreProductsDdl, ct);
        await ExecuteAsync(c, StoreProductLocalesDdl, ct);
        await ExecuteAsync(c, StoreProductRealmsDdl, ct);
        await ExecuteAsync(c, StoreStatisticsDdl, ct);
        await ExecuteAsync(c, StoreHistoryDdl, ct);
        await ExecuteAsync(c, StorePurchaseHistoryDdl, ct);
    }

    /// <summary>
    /// balance_before and balance_after hold the balance around each credit or debit row. All
    /// amounts are unsigned, so no value below zero can be stored; no query in this class reads the
    /// table.
    /// </summary>
    private const string WalletTransactionsDdl = """
        CREATE TABLE IF NOT EXISTS `wallet_transactions` (
          `id` bigint(20) unsigned NOT NULL AUTO_INCREMENT,
          `account` int(10) unsigned NOT NULL DEFAULT '0',
          `bnet_account` int(10) unsigned NOT NULL DEFAULT '0',
          `direction` enum('credit','debit') NOT NULL DEFAULT 'debit',
          `amount` int(10) unsigned NOT NULL DEFAULT '0',
          `balance_before` int(10) unsigned NOT NULL DEFAULT '0',
          `balance_after` int(10) unsigned NOT NULL DEFAULT '0',
          `reason` varchar(32) NOT NULL DEFAULT '',
          `reference` varchar(128) NOT NULL DEFAULT '',
          `note` varchar(255) NOT NULL DEFAULT '',
          `created_at` timestamp NOT NULL DEFAULT CURRENT_TIMESTAMP,
          PRIMARY KEY (`id`),
          KEY `account` (`account`),
          KEY `bnet_account` (`bnet_account`),
          KEY `created_at` (`created_at`)
        ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4
        """;

    /// <summary>
    /// id is char(36), the length of a GUID in its usual text form. authority is unique, so one
    /// gateway reference maps to at most one order row. settled_at defaults to NULL.
    /// </summary>
    private const string PaymentOrdersDdl = """
        CREATE TABLE IF NOT EXISTS `payment_orders` (
          `id` char(36) NOT NULL,
          `account` int(10) unsigned NOT NULL DEFAULT '0',
          `bnet_account` int(10) unsigned NOT NULL DEFAULT '0',
          `gateway` varchar(32) NOT NULL DEFAULT 'zarinpal',
          `authority` varchar(128) NOT NULL DEFAULT '',
          `amount_rial` bigint(20) unsigned NOT NULL DEFAULT '0',
          `amount_toman` bigint(20) unsigned NOT NULL DEFAULT '0',
          `coins` int(10) unsigned NOT NULL DEFAULT '0',
          `status` varchar(16) NOT NULL DEFAULT 'pending',
          `ref_id` varchar(64) NOT NULL DEFAULT '',
          `card_pan` varchar(32) NOT NULL DEFAULT '',
          `description` varchar(255) NOT NULL DEFAULT '',
          `created_at` timestamp NOT NULL DEFAULT CURRENT_TIMESTAMP,
          `settled_at` timestamp NULL DEFAULT NULL,
          PRIMARY KEY (`id`),
          UNIQUE KEY `authority` (`authority`),
          KEY `account` (`account`),
          KEY `status` (`status`)
        ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4
        """;

    /// <summary>
    /// The ix_pack index covers expansion, tier, class and kind, the columns that both boost pack
    /// queries filter on.
    /// </summary>
    private const string BoostPackDdl = """
        CREATE TABLE IF NOT EXISTS `store_boost_pack` (
          `id` int(10) unsigned NOT NULL AUTO_INCREMENT,
          `expansion` tinyint(3) unsigned NOT NULL,
          `tier` tinyint(3) unsigned NOT NULL,
          `class` tinyint(3) unsigned NOT NULL,
          `slot` smallint(6) NOT NULL DEFAULT '0',
          `item` int(10) unsigned NOT NULL,
          `quantity` int(11) NOT NULL DEFAULT '1',
          `kind` tinyint(3) unsigned NOT NULL DEFAULT '0',
          PRIMARY KEY (`id`),
          KEY `ix_pack` (`expansion`,`tier`,`class`,`kind`)
        ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4
        """;

    /// <summary>
    /// pid is read as ParentId and used by BuildProductFilter to take in products of categories
    /// directly under a chosen one.
    /// </summary>
    private const string StoreCategoriesDdl = """
        CREATE TABLE IF NOT EXISTS `store_categories` (
          `id` int(11) NOT NULL AUTO_INCREMENT,
          `pid` int(11) unsigned NOT NULL DEFAULT 0,
          `type` smallint(10) NOT NULL DEFAULT 0,
          `sort` int(11) unsigned NOT NULL DEFAULT 0,
          `faction` tinyint(1) unsigned NOT NULL DEFAULT 0,
          `expansion` tinyint(1) unsigned NOT NULL DEFAULT 6,
          `enable` tinyint(1) unsigned NOT NULL DEFAULT 1,
          PRIMARY KEY (`id`), KEY `enable` (`enable`), KEY `sort` (`sort`)
        ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4
        """;

    /// <summary>
    /// The unique key on (category, realm) allows at most one row per category and realm. The LEFT
    /// JOIN cr in the category and product queries therefore cannot duplicate rows.
    /// </summary>
    private const string StoreCategoryRealmsDdl = """
        CREATE TABLE IF NOT EXISTS `store_category_realms` (
          `category` int(11) NOT NULL DEFAULT 0,
          `realm` int(11) unsigned NOT NULL DEFAULT 0,
          `return` tinyint(3) unsigned NOT NULL DEFAULT 0,
          `enable` tinyint(1) unsigned NOT NULL DEFAULT 1,
          UNIQUE KEY `unique` (`category`,`realm`),
          KEY `category` (`category`), KEY `realm` (`realm`), KEY `enable` (`enable`)
        ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4
        """;

    /// <summary>
    /// There is no unique key, so several discounts may overlap for one product; the discount
    /// subquery takes the highest active rate. In that subquery, realm 0 and product 0 act as
    /// wildcards.
    /// </summary>
    private const string StoreDiscountsDdl = """
        CREATE TABLE IF NOT EXISTS `store_discounts` (
          `id` int(11) unsigned NOT NULL AUTO_INCREMENT,
          `realm` int(11) unsigned NOT NULL DEFAULT 0,
          `category` int(11) NOT NULL DEFAULT 0,
          `product` int(11) NOT NULL DEFAULT 0,
          `start` timestamp NULL DEFAULT NULL,
          `end` timestamp NULL DEFAULT NULL,
          `rate` float(5,2) unsigned NOT NULL DEFAULT 0.00,
          `enable` tinyint(1) unsigned NOT NULL DEFAULT 1,
          PRIMARY KEY (`id`)
        ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4
        """;

    /// <summary>
    /// The primary key on category gives one locale row per category, so the LEFT JOIN cl matches
    /// at most one row.
    /// </summary>
    private const string StoreCategoryLocalesDdl = """
        CREATE TABLE IF NOT EXISTS `store_category_locales` (
          `category` int(11) NOT NULL DEFAULT 0,
          `name_us` varchar(255) NOT NULL DEFAULT '', `name_gb` varchar(255) NOT NULL DEFAULT '',
          `name_kr` varchar(255) NOT NULL DEFAULT '', `name_fr` varchar(255) NOT NULL DEFAULT '',
          `name_de` varchar(255) NOT NULL DEFAULT '', `name_cn` varchar(255) NOT NULL DEFAULT '',
          `name_tw` varchar(255) NOT NULL DEFAULT '', `name_es` varchar(255) NOT NULL DEFAULT '',
          `name_mx` varchar(255) NOT NULL DEFAULT '', `name_ru` varchar(255) NOT NULL DEFAULT '',
          `name_pt` varchar(255) NOT NULL DEFAULT '', `name_br` varchar(255) NOT NULL DEFAULT '',
          `name_it` varchar(255) NOT NULL DEFAULT '', `name_ua` varchar(255) NOT NULL DEFAULT '',
          `name_fa` varchar(255) NOT NULL DEFAULT '',
          `description_us` varchar(255) NOT NULL DEFAULT '', `description_gb` varchar(255) NOT NULL DEFAULT '',
          `description_kr` varchar(255) NOT NULL DEFAULT '', `description_fr` varchar(255) NOT NULL DEFAULT '',
          `description_de` varchar(255) NOT NULL DEFAULT '', `description_cn` varchar(255) NOT NULL DEFAULT '',
          `description_tw` varchar(255) NOT NULL DEFAULT '', `description_es` varchar(255) NOT NULL DEFAULT '',
          `description_mx` varchar(255) NOT NULL DEFAULT '', `description_ru` varchar(255) NOT NULL DEFAULT '',
          `description_pt` varchar(255) NOT NULL DEFAULT '', `description_br` varchar(255) NOT NULL DEFAULT '',
          `description_it` varchar(255) NOT NULL DEFAULT '', `description_ua` varchar(255) NOT NULL DEFAULT '',
          `description_fa` varchar(255) NOT NULL DEFAULT '',
          PRIMARY KEY (`category`)
        ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4
        """;

    /// <summary>
    /// The unique key on (category, item, bonus) stops the same item and bonus from being listed
    /// twice in one category. The token and karma columns here are not read by the product queries;
    /// the sold price comes from store_product_realms.
    /// </summary>
    private const string StoreProductsDdl = """
        CREATE TABLE IF NOT EXISTS `store_products` (
          `id` int(11) unsigned NOT NULL AUTO_INCREMENT,
          `category` int(11) NOT NULL DEFAULT 0,
          `item` int(11) NOT NULL DEFAULT 0,
          `bonus` varchar(255) NOT NULL DEFAULT '',
          `icon` varchar(255) NOT NULL DEFAULT '',
          `quality` tinyint(3) unsigned NOT NULL DEFAULT 0,
          `display` int(11) unsigned NOT NULL DEFAULT 0,
          `slot` int(11) unsigned NOT NULL DEFAULT 0,
          `type` int(11) unsigned NOT NULL DEFAULT 0,
          `token` int(11) unsigned NOT NULL DEFAULT 0,
          `karma` int(11) unsigned NOT NULL DEFAULT 0,
          `enable` tinyint(1) unsigned NOT NULL DEFAULT 1,
          `dt` timestamp NOT NULL DEFAULT CURRENT_TIMESTAMP,
          `faction` tinyint(1) unsigned NOT NULL DEFAULT 0,
          `payload` varchar(255) NOT NULL DEFAULT '',
          PRIMARY KEY (`id`),
          UNIQUE KEY `unique` (`category`,`item`,`bonus`),
          KEY `category` (`category`), KEY `enable` (`enable`)
        ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4
        """;

    /// <summary>
    /// Holds each product's price and enable flag per realm. The unique key on (realm, product)
    /// means a join with a fixed realm yields at most one price row per product.
    /// </summary>
    private const string StoreProductRealmsDdl = """
        CREATE TABLE IF NOT EXISTS `store_product_realms` (
          `product` int(11) NOT NULL DEFAULT 0,
          `realm` int(11) unsigned NOT NULL DEFAULT 0,
          `token` int(11) unsigned NOT NULL DEFAULT 0,
          `karma` int(11) unsigned NOT NULL DEFAULT 0,
          `return` tinyint(1) unsigned NOT NULL DEFAULT 0,
          `enable` tinyint(1) unsigned NOT NULL DEFAULT 1,
          `dt` timestamp NOT NULL DEFAULT CURRENT_TIMESTAMP,
          UNIQUE KEY `unique` (`realm`,`product`),
          KEY `product` (`product`), KEY `realm` (`realm`), KEY `enable` (`enable`)
        ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4
        """;

    /// <summary>
    /// The unique key on (realm, product) is what lets the ON DUPLICATE KEY UPDATE in
    /// RecordPurchaseStatisticAsync add to an existing counter instead of inserting a second row.
    /// </summary>
    private const string StoreStatisticsDdl = """
        CREATE TABLE IF NOT EXISTS `store_statistics` (
          `id` int(11) unsigned NOT NULL AUTO_INCREMENT,
          `product` int(11) NOT NULL DEFAULT 0,
          `realm` int(11) unsigned NOT NULL DEFAULT 0,
          `rating_count` int(11) unsigned NOT NULL DEFAULT 0,
          `rating_value` int(11) unsigned NOT NULL DEFAULT 0,
          `buy` int(11) unsigned NOT NULL DEFAULT 0,
          PRIMARY KEY (`id`), UNIQUE KEY `unique` (`realm`,`product`)
        ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4
        """;

    /// <summary>
    /// The unique key on product alone allows one locale row per product whatever its type, so the
    /// LEFT JOIN pl never multiplies product rows.
    /// </summary>
    private const string StoreProductLocalesDdl = """
        CREATE TABLE IF NOT EXISTS `store_product_locales` (
          `product` int(11) NOT NULL DEFAULT 0,
          `type` smallint(10) NOT NULL DEFAULT 0,
          `us` varchar(255) NOT NULL DEFAULT '', `gb` varchar(255) NOT NULL DEFAULT '',
          `kr` varchar(255) NOT NULL DEFAULT '', `fr` varchar(255) NOT NULL DEFAULT '',
          `de` varchar(255) NOT NULL DEFAULT '', `cn` varchar(255) NOT NULL DEFAULT '',
          `tw` varchar(255) NOT NULL DEFAULT '', `es` varchar(255) NOT NULL DEFAULT '',
          `mx` varchar(255) NOT NULL DEFAULT '', `ru` varchar(255) NOT NULL DEFAULT '',
          `pt` varchar(255) NOT NULL DEFAULT '', `br` varchar(255) NOT NULL DEFAULT '',
          `it` varchar(255) NOT NULL DEFAULT '', `ua` varchar(255) NOT NULL DEFAULT '',
          `fa` varchar(255) NOT NULL DEFAULT '',
          `description` varchar(512) NOT NULL DEFAULT '',
          `description_fa` varchar(512) NOT NULL DEFAULT '',
          PRIMARY KEY (`product`,`type`), UNIQUE KEY `unique` (`product`)
        ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4
        """;

    /// <summary>
    /// bonus is varchar(11) and guild_name varchar(255); InsertHistoryAsync truncates to these
    /// limits. status is set on insert, changed to 1 by MarkHistoryDeliveredAsync and to 2 by
    /// MarkHistoryReturnedAsync. In this class, dt_return is filled only on return.
    /// </summary>
    private const string StoreHistoryDdl = """
        CREATE TABLE IF NOT EXISTS `store_history` (
          `id` int(11) unsigned NOT NULL AUTO_INCREMENT,
          `realm` int(11) unsigned NOT NULL,
          `account` int(11) unsigned NOT NULL,
          `bnet_account` int(11) unsigned NOT NULL DEFAULT 0,
          `char_guid` int(11) unsigned NOT NULL DEFAULT 0,
          `char_level` int(11) unsigned NOT NULL DEFAULT 0,
          `art_level` varchar(255) NOT NULL DEFAULT '',
          `guild_name` varchar(255) NOT NULL DEFAULT '',
          `item_guid` int(11) unsigned DEFAULT NULL,
          `item` int(11) NOT NULL DEFAULT 0,
          `bonus` varchar(11) DEFAULT NULL,
          `product` int(11) NOT NULL DEFAULT 0,
          `count` int(11) unsigned NOT NULL DEFAULT 1,
          `token` int(11) unsigned NOT NULL,
          `karma` int(1) unsigned NOT NULL DEFAULT 0,
          `status` tinyint(1) unsigned NOT NULL DEFAULT 0,
          `type` enum('cp','game') NOT NULL DEFAULT 'game',
          `trans_project` varchar(255) NOT NULL DEFAULT '',
          `trans_realm` int(11) unsigned NOT NULL DEFAULT 0,
          `dt_buy` timestamp NOT NULL DEFAULT CURRENT_TIMESTAMP,
          `dt_return` timestamp NULL DEFAULT NULL,
          PRIMARY KEY (`id`), KEY `realm` (`realm`), KEY `account` (`account`),
          KEY `bnet_account` (`bnet_account`), KEY `status` (`status`), KEY `char_guid` (`char_guid`)
        ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4
        """;

    /// <summary>
    /// Column names here are camel case, unlike the other tables, and the insert in
    /// InsertPurchaseHistoryAsync must spell them exactly as written.
    /// </summary>
    private const string StorePurchaseHistoryDdl = """
        CREATE TABLE IF NOT EXISTS `store_purchase_history` (
          `id` int(11) unsigned NOT NULL AUTO_INCREMENT,
          `account` int(11) unsigned NOT NULL,
          `bnetaccountId` int(11) unsigned NOT NULL DEFAULT 0,
          `charGuid` int(11) unsigned NOT NULL DEFAULT 0,
          `charLevel` int(11) unsigned NOT NULL DEFAULT 0,
          `productId` int(11) NOT NULL DEFAULT 0,
          `balanceInitial` int(11) unsigned NOT NULL DEFAULT 0,
          `balanceEnd` int(11) unsigned NOT NULL DEFAULT 0,
          `charRace` varchar(255) NOT NULL DEFAULT '',
          `charFaction` varchar(255) NOT NULL DEFAULT '',
          `DatePurchase` timestamp NOT NULL DEFAULT CURRENT_TIMESTAMP,
          PRIMARY KEY (`id`), KEY `account` (`account`), KEY `charGuid` (`charGuid`)
        ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4
        """;

    // ---- queries -----------------------------------------------------------

    private const string DiscountRateSql = """
           (SELECT MAX(d.rate)
              FROM store_discounts d
             WHERE d.`enable` = 1
               AND (d.realm = @RealmId OR d.realm = 0)
               AND (d.`start` IS NULL OR d.`start` <= NOW())
               AND (d.`end`   IS NULL OR d.`end`   >= NOW())
               AND (d.product = p.id OR (d.product = 0 AND d.category = p.category)))
        """;

    /// <summary>
    /// FROM and joins for everything that is sold right now.  One row per
    /// (product, realm): the realm price lives on the join row itself, since
    /// two realms can carry a different price for the same item.
    /// </summary>
    private const string ProductFrom = """
              FROM store_products p
              JOIN store_product_realms pr
                ON pr.product = p.id AND pr.realm = @RealmId AND pr.`enable` = 1
              JOIN store_categories c
                ON c.id = p.category AND c.`enable` = 1
              LEFT JOIN store_category_realms  cr ON cr.category = c.id AND cr.realm = @RealmId
              LEFT JOIN store_category_locales cl ON cl.category = c.id
              LEFT JOIN store_product_locales  pl ON pl.product  = p.id
              LEFT JOIN store_statistics       st ON st.product  = p.id AND st.realm = @RealmId
        """;

    /// <summary>
    /// Lists enabled categories for one realm, with names in the requested locale and a count of
    /// products on sale there. A category with no store_category_realms row for the realm is shown;
    /// one that has a row is shown only when that row is enabled. Categories with no products are
    /// still returned, with a ProductCount of 0.
    /// </summary>
    public async Task<IReadOnlyList<ShopCategoryRecord>> GetCategoriesAsync(int realmId, string locale,
        CancellationToken ct = default)
    {
        // The normalised locale is spliced into column names by CategoryName and
        // CategoryDescription, so it has to be a known column suffix.
        var loc = ShopLocales.Normalize(locale);

        await using var conn = await _factory.OpenAuthAsync(ct);

        var sql = $"""
            SELECT c.id      AS Id,
                   c.pid     AS ParentId,
                   c.sort    AS Sort,
                   c.faction AS Faction,
                   {CategoryName(loc, "cl")} AS Name,
                   {CategoryDescription(loc, "cl")} AS Description,
                   (SELECT COUNT(*)
                      FROM store_products p
                      JOIN store_product_realms pr
                        ON pr.product = p.id AND pr.realm = @RealmId AND pr.`enable` = 1
                     WHERE p.category = c.id AND p.`enable` = 1) AS ProductCount
              FROM store_categories c
              LEFT JOIN store_category_locales cl ON cl.category = c.id
              LEFT JOIN store_category_realms  cr ON cr.category = c.id AND cr.realm = @RealmId
             WHERE c.`enable` = 1
               AND (cr.category IS NULL OR cr.`enable` = 1)
             ORDER BY c.sort ASC, c.id ASC
            """;

        // Rows are read as dynamic and then cast, because Dapper's dynamic rows implement
        // IDictionary<string, object>. The keys are the AS aliases in the SQL above.
        var rows = await conn.QueryAsync<dynamic>(new CommandDefinition(
            sql,
            new { RealmId = realmId }, cancellationToken: ct));

        // DbRow reads each column by its alias, so renaming an alias in the SQL without changing
        // it here breaks the mapping. Results keep the ORDER BY order: sort, then id.
        return rows.Cast<IDictionary<string, object>>().Select(r => new ShopCategoryRecord(
            DbRow.Int(r, "Id"), DbRow.Int(r, "ParentId"), DbRow.Int(r, "Sort"), DbRow.Int(r, "Faction"),
            DbRow.Str(r, "Name"), DbRow.Str(r, "Description"), DbRow.Int(r, "ProductCount"))).ToList();
    }

    /// <summary>
    /// Runs a count query and a page query that share the same joins and the same WHERE text, so
    /// Total matches the rows the pages walk through.
    /// </summary>
    public async Task<PagedResult<ShopProductRecord>> GetProductsAsync(ShopProductQuery query,
        CancellationToken ct = default)
    {
        var loc = ShopLocales.Normalize(query.Locale);
        // Example: Page 0 becomes 1; PageSize 500 becomes 200 and PageSize 0 becomes 1. The offset
        // computed below is therefore never negative.
        var page = Math.Max(1, query.Page);
        var size = Math.Clamp(query.PageSize, 1, 200);

        var args = new DynamicParameters();
        args.Add("RealmId", query.RealmId);

        // BuildProductFilter adds its own parameters to args, so it has to run before the count
        // query, which uses args too.
        var where = BuildProductFilter(query, loc, args);

        await using var conn = await _factory.OpenAuthAsync(ct);

        // These joins repeat ProductFrom so that the WHERE text, which refers to aliases p, c, cr
        // and pl, fits both queries; any change to ProductFrom must be made here as well. The pl
        // join is needed because a search filters on the product name expression.
        const string countSql = """
            SELECT COUNT(*)
              FROM store_products p
              JOIN store_product_realms pr
                ON pr.product = p.id AND pr.realm = @RealmId AND pr.`enable` = 1
              JOIN store_categories c
                ON c.id = p.category AND c.`enable` = 1
              LEFT JOIN store_category_realms  cr ON cr.category = c.id AND cr.realm = @RealmId
              LEFT JOIN store_category_locales cl ON cl.category = c.id
              LEFT JOIN store_product_locales  pl ON pl.product  = p.id
              LEFT JOIN store_statistics       st ON st.product  = p.id AND st.realm = @RealmId
            """;

        var total = await conn.ExecuteScalarAsync<long>(
            new CommandDefinition(countSql + where, args, cancellationToken: ct));

        // Skips the page query when nothing matches. The page and size returned are the clamped
        // values.
        if (total == 0)
        {
            return new PagedResult<ShopProductRecord>
            {
                Items = Array.Empty<ShopProductRecord>(), Page = page, PageSize = size, Total = 0
            };
        }

        // Take and Skip are added only now because the count query does not use them. Example:
        // page 3 with size 50 gives Skip 100, which returns rows 101 to 150.
        args.Add("Take", size);
        args.Add("Skip", (page - 1) * size);

        // The parts are joined in SELECT, FROM, WHERE, ORDER BY, LIMIT order. Each part begins
        // with whitespace or a newline so adjacent parts do not run together.
        var sql = ProductSelect(loc) + ProductFrom + where + OrderByClause(query.Sort) +
                  " LIMIT @Take OFFSET @Skip";

        var rows = await conn.QueryAsync<dynamic>(new CommandDefinition(sql, args, cancellationToken: ct));

        var items = new List<ShopProductRecord>();
        foreach (var r in rows.Cast<IDictionary<string, object>>())
            items.Add(MapProduct(r));

        return new PagedResult<ShopProductRecord>
        {
            Items = items, Page = page, PageSize = size, Total = total
        };
    }

    /// <summary>
    /// Returns null when the product is disabled, has no enabled realm row, sits in a disabled
    /// category, or its category is switched off for the realm. It uses the same select list and
    /// joins as the list query, so its price and discount match what the list shows.
    /// </summary>
    public async Task<ShopProductRecord?> GetProductAsync(int productId, int realmId, string locale,
        CancellationToken ct = default)
    {
        var loc = ShopLocales.Normalize(locale);

        await using var conn = await _factory.OpenAuthAsync(ct);

        var sql = ProductSelect(loc) + """

              FROM store_products p
              JOIN store_product_realms pr
                ON pr.product = p.id AND pr.realm = @RealmId AND pr.`enable` = 1
              JOIN store_categories c
                ON c.id = p.category AND c.`enable` = 1
              LEFT JOIN store_category_realms  cr ON cr.category = c.id AND cr.realm = @RealmId
              LEFT JOIN store_category_locales cl ON cl.category = c.id
              LEFT JOIN store_product_locales  pl ON pl.product  = p.id
              LEFT JOIN store_statistics       st ON st.product  = p.id AND st.realm = @RealmId
             WHERE p.id = @ProductId
               AND p.`enable` = 1
               AND (cr.category IS NULL OR cr.`enable` = 1)
             LIMIT 1
            """;

        var row = await conn.QueryFirstOrDefaultAsync<dynamic>(new CommandDefinition(sql,
            new { ProductId = productId, RealmId = realmId }, cancellationToken: ct));

        // QueryFirstOrDefaultAsync yields null when no row matches, and the pattern test turns
        // that into a null result.
        return row is IDictionary<string, object> d ? MapProduct(d) : null;
    }

    /// <summary>
    /// Column list shared by the list and single product queries; the price is the realm's
    /// pr.token. DiscountRate comes from a correlated subquery on p.id and p.category. It returns
    /// the highest rate among enabled discounts that belong to this realm or realm 0, whose start
    /// and end (where set) bracket the current time, and that target the product itself or, with
    /// product 0, its whole category. It is NULL when none applies. Names fall back from the locale
    /// column to us, then to the product id as text.
    /// </summary>
    private static string ProductSelect(string locale) => $"""

            SELECT p.id       AS Id,
                   p.category AS CategoryId,
                   {CategoryName(locale, "cl")} AS CategoryName,
                   {ProductName(locale)} AS Name,
                   {ProductDescription(locale)} AS Description,
                   p.`type`   AS `Type`,
                   p.item     AS ItemEntry,
                   p.bonus    AS Bonus,
                   p.payload  AS Payload,
                   p.icon     AS Icon,
                   p.quality  AS Quality,
                   p.display  AS DisplayId,
                   p.slot     AS Slot,
                   p.faction  AS Faction,
                   pr.token   AS ListPrice,
                   pr.karma   AS KarmaPrice,
                   p.dt       AS AddedAt,
                   COALESCE(st.buy, 0)          AS Purchases,
                   COALESCE(st.rating_count, 0) AS RatingCount,
                   COALESCE(st.rating_value, 0) AS RatingValue,
                   {DiscountRateSql} AS DiscountRate
        """;

    private static string BuildProductFilter(ShopProductQuery query, string locale, DynamicParameters args)
    {
        // Starts with a newline so WHERE does not run onto the last JOIN line. The base conditions
        // match GetProductAsync: the product is enabled, and its category is either not listed for
        // the realm or enabled there.
        var where = new StringBuilder("""

             WHERE p.`enable` = 1
               AND (cr.category IS NULL OR cr.`enable` = 1)
            """);

        // A null or non-positive id skips this filter. The test compares c.pid, so only categories
        // whose direct parent is the chosen one are included.
        if (query.CategoryId is > 0)
        {
            // A category can have children.  Selecting a top level category
            // shows everything directly under it as well.
            where.Append(" AND (p.category = @CategoryId OR c.pid = @CategoryId)");
            args.Add("CategoryId", query.CategoryId);
        }

        // Type 0 is a real filter value, so only a null or negative type leaves products
        // unfiltered by type.
        if (query.Type is >= 0)
        {
            where.Append(" AND p.`type` = @ProductType");
            args.Add("ProductType", query.Type);
        }

        // A null or 0 faction leaves the filter off. A positive faction keeps that faction's
        // products plus those marked 0.
        if (query.Faction is > 0)
        {
            // faction 0 means both factions.
            where.Append(" AND (p.faction = 0 OR p.faction = @Faction)");
            args.Add("Faction", query.Faction);
        }

        // Filters on the same fallback expression as the Name column, so a search matches the name
        // the user sees, including the product id text when no name is set.
        if (!string.IsNullOrWhiteSpace(query.Search))
        {
            where.Append(" AND ").Append(ProductName(locale)).Append(" LIKE @Search");
            // Wildcards in the user's text are escaped and the term is wrapped in %, so it matches
            // as a plain substring. Example: '50%_off' becomes '%50\%\_off%'.
            args.Add("Search", "%" + EscapeLike(query.Search.Trim()) + "%");
        }

        return where.ToString();
    }

    /// <summary>
    /// The backslash is doubled first; doing it later would also double the backslashes just added
    /// in front of % and _. Backslash is MySQL's default LIKE escape character.
    /// </summary>
    private static string EscapeLike(string term) =>
        term.Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("%", "\\%", StringComparison.Ordinal)
            .Replace("_", "\\_", StringComparison.Ordinal);

    /// <summary>
    /// A null or unknown value falls back to category order. Every branch ends on p.id, so rows
    /// with equal sort keys keep a fixed order between pages. The name and popular branches sort on
    /// the Name and Purchases aliases from the select list, which MySQL allows in ORDER BY.
    /// </summary>
    private static string OrderByClause(string sort) => (sort ?? string.Empty).ToLowerInvariant() switch
    {
        "price" => " ORDER BY pr.token ASC, p.id ASC",
        "price_desc" => " ORDER BY pr.token DESC, p.id ASC",
        "name" => " ORDER BY Name ASC, p.id ASC",
        "newest" => " ORDER BY p.dt DESC, p.id DESC",
        "popular" => " ORDER BY Purchases DESC, p.id ASC",
        _ => " ORDER BY c.sort ASC, p.category ASC, p.id ASC",
    };

    /// <summary>
    /// Applies the discount in C# rather than in SQL. The rate is rounded half away from zero and
    /// clamped to 0 through 100, and the price is rounded the same way. Example: list price 1000
    /// with rate 12.5 gives 13 percent and price 870. List price 999 with rate 50 gives 499.5,
    /// rounded to 500. A rate above 100 gives price 0.
    /// </summary>
    private static ShopProductRecord MapProduct(IDictionary<string, object> row)
    {
        var listPrice = DbRow.Int(row, "ListPrice");
        var pct = (int)Math.Round(DbRow.Float(row, "DiscountRate"), MidpointRounding.AwayFromZero);
        pct = Math.Clamp(pct, 0, 100);
        // A percent of 0 keeps the list price exactly, with no rounding step.
        var effective = pct <= 0 ? listPrice : (int)Math.Round(listPrice * (100 - pct) / 100.0, MidpointRounding.AwayFromZero);
        if (effective < 0)
        {
            // Should not be possible - token is unsigned - but the
            // round-trip is signed and a negative price would read as a
            // credit somewhere downstream.
            effective = 0;
        }

        // ListPrice keeps the undiscounted realm price alongside Price, and DiscountPercent is the
        // same clamped whole number that Price was computed from.
        return new ShopProductRecord
        {
            Id = DbRow.Int(row, "Id"),
            CategoryId = DbRow.Int(row, "CategoryId"),
            CategoryName = DbRow.Str(row, "CategoryName"),
            Name = DbRow.Str(row, "Name"),
            Description = DbRow.Str(row, "Description"),
            Type = DbRow.Int(row, "Type"),
            ItemEntry = DbRow.Int(row, "ItemEntry"),
            Bonus = DbRow.Str(row, "Bonus"),
            Payload = DbRow.Str(row, "Payload"),
            Icon = DbRow.Str(row, "Icon"),
            Quality = DbRow.Int(row, "Quality"),
            DisplayId = DbRow.Int(row, "DisplayId"),
            Slot = DbRow.Int(row, "Slot"),
            Faction = DbRow.Int(row, "Faction"),
            ListPrice = listPrice,
            Price = effective,
            DiscountPercent = pct,
            KarmaPrice = DbRow.Int(row, "KarmaPrice"),
            Purchases = DbRow.Int(row, "Purchases"),
            RatingCount = DbRow.Int(row, "RatingCount"),
            RatingValue = DbRow.Int(row, "RatingValue"),
            AddedAt = DbRow.Timestamp(row, "AddedAt"),
        };
    }

    // ---- writes ------------------------------------------------------------

    public async Task<long> InsertHistoryAsync(ShopHistoryInsert entry, CancellationToken ct = default)
    {
        await using var conn = await _factory.OpenAuthAsync(ct);

        // Writes the purchase row and reads back its id in one command. LAST_INSERT_ID is kept per
        // connection, so it returns this insert's id even while other connections are inserting.
        // art_level, trans_project and trans_realm get fixed empty values, type is always 'game'
        // and dt_return is NULL. The returned id is what MarkHistoryDeliveredAsync and
        // MarkHistoryReturnedAsync take.
        const string insert = """
            INSERT INTO store_history
                (realm, account, bnet_account, char_guid, char_level, art_level, guild_name,
                 item, bonus, product, `count`, token, karma, `status`, `type`,
                 trans_project, trans_realm, dt_buy, dt_return)
            VALUES
                (@Realm, @Account, @Bnet, @CharGuid, @CharLevel, '', @GuildName,
                 @Item, @Bonus, @Product, @Count, @Token, @Karma, @Status, 'game',
                 '', 0, NOW(), NULL);
            SELECT LAST_INSERT_ID();
            """;

        // char_guid is an unsigned 32-bit column, so a GUID above 4294967295 is stored as 0
        // instead of wrapping in the cast. Truncate cuts the guild name and bonus to their column
        // lengths, and a null value becomes '' for both.
        return await conn.ExecuteScalarAsync<long>(new CommandDefinition(insert, new
        {
            Realm = entry.RealmId,
            Account = entry.AccountId,
            Bnet = entry.BattlenetAccountId,
            CharGuid = entry.CharacterGuid > uint.MaxValue ? 0u : (uint)entry.CharacterGuid,
            CharLevel = entry.CharacterLevel,
            GuildName = Truncate(entry.GuildName, 255),
            Item = entry.ItemEntry,
            Bonus = Truncate(entry.Bonus, 11),
            Product = entry.ProductId,
            Count = entry.Count,
            Token = entry.Token,
            Karma = entry.Karma,
            Status = entry.Status,
        }, cancellationToken: ct));
    }

    /// <summary>
    /// Sets status to 1 for that row. An unknown id updates nothing and raises no error, and the
    /// previous status is not read first.
    /// </summary>
    public async Task MarkHistoryDeliveredAsync(long id, CancellationToken ct = default)
    {
        await using var conn = await _factory.OpenAuthAsync(ct);
        const string update = "UPDATE store_history SET `status` = 1 WHERE id = @Id";
        await conn.ExecuteAsync(new CommandDefinition(update, new { Id = id }, cancellationToken: ct));
    }

    /// <summary>
    /// Sets status to 2 and stamps dt_return with the database clock. Like the delivered update, it
    /// does not look at the previous status.
    /// </summary>
    public async Task MarkHistoryReturnedAsync(long id, CancellationToken ct = default)
    {
        await using var conn = await _factory.OpenAuthAsync(ct);
        const string update =
            "UPDATE store_history SET `status` = 2, dt_return = NOW() WHERE id = @Id";
        await conn.ExecuteAsync(new CommandDefinition(update, new { Id = id }, cancellationToken: ct));
    }

    /// <summary>
    /// Writes one audit row per purchase, holding the balance before and after. Race and faction
    /// are stored as invariant-culture number text, so the stored text does not depend on the
    /// server culture. CharGuid gets the same 32-bit clamp as in InsertHistoryAsync.
    /// </summary>
    public async Task InsertPurchaseHistoryAsync(ShopPurchaseAudit audit, CancellationToken ct = default)
    {
        await using var conn = await _factory.OpenAuthAsync(ct);

        const string insert = """
            INSERT INTO store_purchase_history
                (account, bnetaccountId, charGuid, charLevel, productId,
                 balanceInitial, balanceEnd, charRace, charFaction, DatePurchase)
            VALUES
                (@Account, @Bnet, @CharGuid, @CharLevel, @Product,
                 @BalanceInitial, @BalanceEnd, @Race, @Faction, NOW())
            """;

        await conn.ExecuteAsync(new CommandDefinition(insert, new
        {
            Account = audit.AccountId,
            Bnet = audit.BattlenetAccountId,
            CharGuid = audit.CharacterGuid > uint.MaxValue ? 0u : (uint)audit.CharacterGuid,
            CharLevel = audit.CharacterLevel,
            Product = audit.ProductId,
            BalanceInitial = audit.BalanceInitial,
            BalanceEnd = audit.BalanceEnd,
            Race = audit.CharacterRace.ToString(System.Globalization.CultureInfo.InvariantCulture),
            Faction = audit.CharacterFaction.ToString(System.Globalization.CultureInfo.InvariantCulture),
        }, cancellationToken: ct));
    }

    /// <summary>
    /// Adds quantity to the purchase counter for a product in a realm. The popular sort and the
    /// Purchases column read this counter.
    /// </summary>
    public async Task RecordPurchaseStatisticAsync(int productId, int realmId, int quantity,
        CancellationToken ct = default)
    {
        // A zero or negative quantity returns before any connection is opened, so the counter can
        // only grow.
        if (quantity <= 0)
        {
            return;
        }

        await using var conn = await _factory.OpenAuthAsync(ct);

        // The first purchase inserts a row with ratings at 0; later purchases add to buy through
        // the unique (realm, product) key. Example: buying 5 and then 3 leaves buy at 8.
        const string upsert = """
            INSERT INTO store_statistics (product, realm, rating_count, rating_value, buy)
            VALUES (@Product, @Realm, 0, 0, @Quantity)
            ON DUPLICATE KEY UPDATE buy = buy + @Quantity
            """;

        await conn.ExecuteAsync(new CommandDefinition(upsert, new
        {
            Product = productId,
            Realm = realmId,
            Quantity = quantity,
        }, cancellationToken: ct));
    }

    /// <summary>
    /// Pages through one account's purchases across all realms, newest id first. The count runs
    /// first, and an empty result skips the list query.
    /// </summary>
    public async Task<PagedResult<ShopHistoryRecord>> GetAccountHistoryAsync(int accountId, string locale,
        PageRequest page, CancellationToken ct = default)
    {
        var loc = ShopLocales.Normalize(locale);

        await using var conn = await _factory.OpenAuthAsync(ct);

        var total = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM store_history WHERE account = @AccountId",
            new { AccountId = accountId }, cancellationToken: ct));

        if (total == 0)
        {
            return new PagedResult<ShopHistoryRecord>
            {
                Items = Array.Empty<ShopHistoryRecord>(),
                Page = page.NormalizedPage,
                PageSize = page.NormalizedPageSize,
                Total = 0
            };
        }

        // The LEFT JOIN keeps rows whose product has no locale row; those rows are named by the
        // product id as text. The locale is spliced into a column name, which is why it is
        // normalised above.
        var listSql = $"""

            SELECT h.id        AS Id,
                   h.realm     AS RealmId,
                   h.product   AS ProductId,
                   COALESCE(NULLIF(pl.`{loc}`, ''), NULLIF(pl.`us`, ''), CAST(h.product AS CHAR)) AS ProductName,
                   h.item      AS ItemEntry,
                   h.`count`   AS ItemCount,
                   h.token     AS Token,
                   h.char_guid AS CharacterGuid,
                   h.`status`  AS `Status`,
                   h.dt_buy    AS PurchasedAt
              FROM store_history h
              LEFT JOIN store_product_locales pl ON pl.product = h.product
             WHERE h.account = @AccountId
             ORDER BY h.id DESC
             LIMIT @Take OFFSET @Skip
            """;

        var rows = await conn.QueryAsync<dynamic>(new CommandDefinition(listSql, new
        {
            AccountId = accountId,
            Take = page.NormalizedPageSize,
            Skip = page.Offset,
        }, cancellationToken: ct));

        var items = new List<ShopHistoryRecord>();
        // Id is read as a 64-bit value and CharacterGuid as an unsigned 64-bit value; the other
        // columns are read as ints.
        foreach (var r in rows.Cast<IDictionary<string, object>>())
            items.Add(new ShopHistoryRecord(
                DbRow.Long(r, "Id"), DbRow.Int(r, "RealmId"), DbRow.Int(r, "ProductId"),
                DbRow.Str(r, "ProductName"), DbRow.Int(r, "ItemEntry"), DbRow.Int(r, "ItemCount"),
                DbRow.Int(r, "Token"), DbRow.ULong(r, "CharacterGuid"), DbRow.Int(r, "Status"),
                DbRow.Timestamp(r, "PurchasedAt")));

        return new PagedResult<ShopHistoryRecord>
        {
            Items = items,
            Page = page.NormalizedPage,
            PageSize = page.NormalizedPageSize,
            Total = total,
        };
    }

    /// <summary>
    /// Returns the rows for one expansion, tier and class with kind 0 only, ordered by slot then id
    /// so callers get a stable list. Rows whose item is 0 or less are skipped.
    /// </summary>
    public async Task<IReadOnlyList<BoostPackItem>> GetBoostPackAsync(int expansion, int tier, int classId,
        CancellationToken ct = default)
    {
        await using var conn = await _factory.OpenAuthAsync(ct);

        const string sql = """
            SELECT `item` AS ItemEntry, `quantity` AS Quantity, `slot` AS Slot, `kind` AS Kind
              FROM store_boost_pack
             WHERE `expansion` = @Expansion
               AND `tier`      = @Tier
               AND `class`     = @ClassId
               AND `kind`      = 0
               AND `item`      > 0
             ORDER BY `slot` ASC, `id` ASC
            """;

        var rows = await conn.QueryAsync<dynamic>(new CommandDefinition(sql, new
        {
            Expansion = expansion,
            Tier = tier,
            ClassId = classId,
        }, cancellationToken: ct));

        var list = new List<BoostPackItem>();
        foreach (var r in rows.Cast<IDictionary<string, object>>())
        {
            // A quantity of 0 or less becomes 1, so every returned item grants at least one.
            var q = DbRow.Int(r, "Quantity");
            list.Add(new BoostPackItem(DbRow.Int(r, "ItemEntry"), q <= 0 ? 1 : q, DbRow.Int(r, "Slot"),
                DbRow.Int(r, "Kind")));
        }

        return list;
    }

    /// <summary>
    /// Picks one random row of the given kind for an expansion, among rows with tier 3 and class 0.
    /// ORDER BY RAND() with LIMIT 1 gives every matching row the same chance, and the method
    /// returns null when none match.
    /// </summary>
    public async Task<BoostPackItem?> GetRandomBoostExtraAsync(int expansion, int kind,
        CancellationToken ct = default)
    {
        await using var conn = await _factory.OpenAuthAsync(ct);

        const string sql = """
            SELECT `item` AS ItemEntry, `quantity` AS Quantity, `slot` AS Slot, `kind` AS Kind
              FROM store_boost_pack
             WHERE `expansion` = @Expansion
               AND `tier`      = 3
               AND `class`     = 0
               AND `kind`      = @Kind
               AND `item`      > 0
             ORDER BY RAND()
             LIMIT 1
            """;

        var rows = (await conn.QueryAsync<dynamic>(new CommandDefinition(sql, new
        {
            Expansion = expansion,
            Kind = kind,
        }, cancellationToken: ct))).Cast<IDictionary<string, object>>().ToList();

        // With LIMIT 1 the list holds zero or one row, so an empty list is the only no-match case.
        if (rows.Count == 0)
        {
            return null;
        }

        var r = rows[0];
        // Same quantity floor of 1 as GetBoostPackAsync.
        var q = DbRow.Int(r, "Quantity");
        return new BoostPackItem(DbRow.Int(r, "ItemEntry"), q <= 0 ? 1 : q, DbRow.Int(r, "Slot"),
            DbRow.Int(r, "Kind"));
    }

    /// <summary>
    /// Returns '' for null or empty input and otherwise keeps at most max characters. Example:
    /// 'ABCDEFGHIJKLM' with max 11 becomes 'ABCDEFGHIJK'.
    /// </summary>
    private static string Truncate(string value, int max)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        return value.Length > max ? value[..max] : value;
    }
}
