/*
 * Reads and changes the donation balance stored on battlenet_accounts, keeps a wallet_transactions
 * ledger and tracks payment_orders, all on connections opened from the factory's auth pool. Every
 * method opens its own connection and disposes it on return, so no two calls share a connection or
 * a transaction. A balance move is one conditional UPDATE whose affected-row count decides the
 * outcome; on success BalanceLeftAsync reads the new balance back and commits. Ledger and order
 * rows are written by separate calls, so a caller that wants a move and its ledger entry together
 * makes both calls itself.
 */
using Dapper;
using MySqlConnector;
using EvdaNix.Api.Application.Abstractions.Persistence;
using EvdaNix.Api.Application.Common;

namespace EvdaNix.Api.Infrastructure.Persistence;

/// <summary>
/// Dapper query layer for the donation wallet and payment orders.
///
/// Donation balance lives on <c>battlenet_accounts.balans</c>, so
/// every wallet operation goes through this repository on the AUTH pool — it
/// is a different database from the game characters, and there is no cross-DB
/// transaction: each business write here is a single guarded UPDATE.
/// </summary>
public sealed class DapperWalletRepository : IWalletRepository
{
    /// <summary>
    /// Hard ceiling mirroring the client sanity check (<c>balance &gt; UINT_MAX</c>).
    /// Crediting past it is rejected rather than silently wrapping.
    /// </summary>
    private const long MaxBalance = 4_294_967_295L;

    /// <summary>
    /// Source of every auth connection; each method opens one and disposes it through await using.
    /// </summary>
    private readonly IExpansionConnectionFactory _factory;

    public DapperWalletRepository(IExpansionConnectionFactory factory)
    {
        _factory = factory;
    }

    // ------------------------------------------------------------ wallet reads

    /// <inheritdoc />
    public async Task<WalletRecord?> GetWalletAsync(int accountId, CancellationToken ct = default)
    {
        // Takes the game account id and reaches the wallet through account.battlenet_account. The
        // balance-changing methods instead take the battlenet account id.
        await using var auth = await _factory.OpenAuthAsync(ct);

        const string sql = """
            SELECT a.id       AS AccountId,
                   b.id       AS BattlenetAccountId,
                   b.email    AS Email,
                   b.balans   AS Balance,
                   b.karma    AS Karma,
                   b.donate   AS Donated,
                   b.activate AS Active
              FROM account a
              JOIN battlenet_accounts b ON b.id = a.battlenet_account
             WHERE a.id = @AccountId
             LIMIT 1
            """;

        // Dapper's untyped row is read as a dictionary keyed by the SQL aliases, so each alias
        // must match the key passed to DbRow below.
        var row =
            (IDictionary<string, object?>?)await auth.QueryFirstOrDefaultAsync(
                new CommandDefinition(sql, new { AccountId = accountId }, cancellationToken: ct));

        // Because of the inner JOIN, null covers both an unknown account id and an account with no
        // matching battlenet_accounts row.
        if (row is null)
        {
            return null;
        }

        return new WalletRecord(
            AccountId: DbRow.Int(row, "AccountId"),
            BattlenetAccountId: DbRow.Int(row, "BattlenetAccountId"),
            Email: DbRow.Str(row, "Email"),
            Balance: DbRow.Int(row, "Balance"),
            Karma: DbRow.Int(row, "Karma"),
            Donated: DbRow.Int(row, "Donated"),
            Active: DbRow.Bool(row, "Active"));
    }

    /// <inheritdoc />
    public async Task<int?> GetBalanceAsync(int battlenetAccountId, CancellationToken ct = default)
    {
        await using var auth = await _factory.OpenAuthAsync(ct);

        var value = await auth.ExecuteScalarAsync(
            new CommandDefinition(
                "SELECT balans FROM battlenet_accounts WHERE id = @Id LIMIT 1",
                new { Id = battlenetAccountId },
                cancellationToken: ct));

        // A missing row gives null from ExecuteScalar, and a NULL column gives DBNull. Both come
        // back as null.
        if (value is null || value is DBNull)
        {
            return null;
        }

        // balans can hold up to MaxBalance, which is above int range. It is read as long and
        // clamped, so 3,000,000,000 is returned as 2,147,483,647.
        var raw = Convert.ToInt64(value, System.Globalization.CultureInfo.InvariantCulture);
        return raw > int.MaxValue ? int.MaxValue : (int)raw;
    }

    // ---------------------------------------------------------- balance moves

    /// <inheritdoc />
    public async Task<int?> TryDebitAsync(int battlenetAccountId, int amount, CancellationToken ct = default)
    {
        // A zero or negative amount returns null before any connection is opened. Without this, a
        // negative amount would turn the debit into a credit.
        if (amount <= 0)
        {
            return null;
        }

        await using var auth = await _factory.OpenAuthAsync(ct);
        await using var tx = await auth.BeginTransactionAsync(ct);

        // The WHERE clause is the whole concurrency story: the UPDATE only
        // applies if the balance still covers the amount *at write time*, so
        // two racing checkouts can never drive the balance below zero. The
        // affected-row count tells the caller whether it won the race.
        const string sql = """
            UPDATE battlenet_accounts
               SET balans = balans - @Amount
             WHERE id = @Id
               AND balans >= @Amount
            """;

        var affected = await auth.ExecuteAsync(
            new CommandDefinition(sql, new { Id = battlenetAccountId, Amount = amount }, tx, cancellationToken: ct));

        // If no row matched (unknown id, or for example balance 100 against amount 150), null is
        // returned and the transaction is disposed without a commit. Nothing was changed.
        return affected > 0 ? await BalanceLeftAsync(auth, tx, battlenetAccountId, ct) : null;
    }

    /// <inheritdoc />
    public async Task<int?> CreditAsync(
        int battlenetAccountId,
        int amount,
        bool countAsDonation,
        CancellationToken ct = default)
    {
        // Same guard as TryDebitAsync: only positive amounts reach the database.
        if (amount <= 0)
        {
            return null;
        }

        await using var auth = await _factory.OpenAuthAsync(ct);
        await using var tx = await auth.BeginTransactionAsync(ct);

        // Cap at the client-side ceiling in the same guarded UPDATE so a credit
        // that would push the balance past UINT_MAX is refused atomically
        // instead of wrapping.
        const string sql = """
            UPDATE battlenet_accounts
               SET balans = balans + @Amount
             WHERE id = @Id
               AND balans + @Amount <= @Ceiling
            """;

        // This statement is chosen when countAsDonation is set. It raises the donate total by the
        // same amount, under the same ceiling check, in one statement.
        const string donationSql = """
            UPDATE battlenet_accounts
               SET balans = balans + @Amount,
                   donate = donate + @Amount
             WHERE id = @Id
               AND balans + @Amount <= @Ceiling
            """;

        // Example: with a balance of 4,294,967,000 and an amount of 500, the sum 4,294,967,500
        // exceeds Ceiling. No row is updated and null is returned, which is the same result as for
        // an unknown id.
        var affected = await auth.ExecuteAsync(
            new CommandDefinition(
                countAsDonation ? donationSql : sql,
                new { Id = battlenetAccountId, Amount = amount, Ceiling = MaxBalance },
                tx,
                cancellationToken: ct));

        return affected > 0 ? await BalanceLeftAsync(auth, tx, battlenetAccountId, ct) : null;
    }

    /// <summary>
    /// Reads the balance inside the transaction whose UPDATE still locks the row, so it is the
    /// balance that change left, and commits. Clamped to int as <see cref="GetBalanceAsync"/> is.
    /// </summary>
    private static async Task<int?> BalanceLeftAsync(MySqlConnection auth, MySqlTransaction tx, int battlenetAccountId, CancellationToken ct)
    {
        // The read runs on the same transaction as the UPDATE, which must not have been committed
        // yet. Commit happens only here, so the success path is the only one that persists a
        // balance move.
        var raw = await auth.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT balans FROM battlenet_accounts WHERE id = @Id", new { Id = battlenetAccountId }, tx, cancellationToken: ct));
        await tx.CommitAsync(ct);
        return raw > int.MaxValue ? int.MaxValue : (int)raw;
    }

    /// <inheritdoc />
    public async Task<long> InsertTransactionAsync(WalletLedgerInsert entry, CancellationToken ct = default)
    {
        // This insert runs on its own connection with no transaction, apart from any debit or
        // credit it records.
        await using var auth = await _factory.OpenAuthAsync(ct);

        // The two statements run as one batch on a single connection. ExecuteScalar takes the
        // first value of the first result set, the SELECT's, since the INSERT returns none.
        // LAST_INSERT_ID is per connection, so the new row's id comes back.
        const string sql = """
            INSERT INTO wallet_transactions
                (account, bnet_account, direction, amount, balance_before, balance_after,
                 reason, reference, note, created_at)
            VALUES
                (@Account, @Bnet, @Direction, @Amount, @Before, @After,
                 @Reason, @Reference, @Note, NOW());
            SELECT LAST_INSERT_ID();
            """;

        return await auth.ExecuteScalarAsync<long>(
            new CommandDefinition(
                sql,
                new
                {
                    Account = entry.AccountId,
                    Bnet = entry.BattlenetAccountId,
                    Direction = entry.Direction == "credit" ? "credit" : "debit",
                    Amount = entry.Amount < 0 ? -entry.Amount : entry.Amount,
                    Before = entry.BalanceBefore < 0 ? 0 : entry.BalanceBefore,
                    After = entry.BalanceAfter < 0 ? 0 : entry.BalanceAfter,
                    Reason = Clip(entry.Reason, 32),
                    Reference = Clip(entry.Reference, 128),
                    Note = Clip(entry.Note, 255),
                },
                cancellationToken: ct));
    }

    /// <inheritdoc />
    public async Task<PagedResult<WalletLedgerRecord>> GetTransactionsAsync(
        int accountId,
        PageRequest page,
        CancellationToken ct = default)
    {
        await using var auth = await _factory.OpenAuthAsync(ct);

        const string countSql = """
            SELECT COUNT(*) FROM wallet_transactions WHERE account = @AccountId
            """;

        // Counting first lets an empty ledger return without running the page query.
        var total = await auth.ExecuteScalarAsync<long>(
            new CommandDefinition(countSql, new { AccountId = accountId }, cancellationToken: ct));

        if (total == 0)
        {
            // An empty page still echoes the normalised page and size from PageRequest, so callers
            // get the same shape as for a full page.
            return new PagedResult<WalletLedgerRecord>
            {
                Items = Array.Empty<WalletLedgerRecord>(),
                Page = page.NormalizedPage,
                PageSize = page.NormalizedPageSize,
                Total = 0,
            };
        }

        // Rows are ordered by id descending, newest insert first. Take and Skip come from
        // PageRequest's normalised size and offset.
        const string sql = """
            SELECT id             AS Id,
                   direction      AS Direction,
                   amount         AS Amount,
                   balance_before AS BalanceBefore,
                   balance_after  AS BalanceAfter,
                   reason         AS Reason,
                   reference      AS Reference,
                   note           AS Note,
                   created_at     AS CreatedAt
              FROM wallet_transactions
             WHERE account = @AccountId
             ORDER BY id DESC
             LIMIT @Take OFFSET @Skip
            """;

        var rows = await auth.QueryAsync(
            new CommandDefinition(
                sql,
                new { AccountId = accountId, Take = page.NormalizedPageSize, Skip = page.Offset },
                cancellationToken: ct));

        var items = new List<WalletLedgerRecord>();
        // Each untyped row is cast to the dictionary form so DbRow can read it by alias, as in
        // GetWalletAsync.
        foreach (var row in rows.Cast<IDictionary<string, object?>>())
        {
            items.Add(new WalletLedgerRecord(
                Id: DbRow.Long(row, "Id"),
                Direction: DbRow.Str(row, "Direction"),
                Amount: DbRow.Int(row, "Amount"),
                BalanceBefore: DbRow.Int(row, "BalanceBefore"),
                BalanceAfter: DbRow.Int(row, "BalanceAfter"),
                Reason: DbRow.Str(row, "Reason"),
                Reference: DbRow.Str(row, "Reference"),
                Note: DbRow.Str(row, "Note"),
                CreatedAt: DbRow.Timestamp(row, "CreatedAt")));
        }

        return new PagedResult<WalletLedgerRecord>
        {
            Items = items,
            Page = page.NormalizedPage,
            PageSize = page.NormalizedPageSize,
            Total = total,
        };
    }

    // -------------------------------------------------------------- orders

    /// <inheritdoc />
    public async Task InsertOrderAsync(PaymentOrderInsert order, CancellationToken ct = default)
    {
        // Orders start as 'pending' with empty ref_id and card_pan and a NULL settled_at.
        // TrySettleOrderAsync later changes these in one UPDATE.
        await using var auth = await _factory.OpenAuthAsync(ct);

        const string sql = """
            INSERT INTO payment_orders
                (id, account, bnet_account, gateway, authority, amount_rial, amount_toman,
                 coins, `status`, ref_id, card_pan, description, created_at, settled_at)
            VALUES
                (@Id, @Account, @Bnet, @Gateway, @Authority, @Rial, @Toman,
                 @Coins, 'pending', '', '', @Description, NOW(), NULL)
            """;

        await auth.ExecuteAsync(
            new CommandDefinition(
                sql,
                new
                {
                    Id = order.Id.ToString("D"),
                    Account = order.AccountId,
                    Bnet = order.BattlenetAccountId,
                    Gateway = Clip(order.Gateway, 32),
                    Authority = Clip(order.Authority, 128),
                    Rial = order.AmountRial,
                    Toman = order.AmountToman,
                    Coins = order.Coins,
                    Description = Clip(order.Description, 255),
                },
                cancellationToken: ct));
    }

    /// <inheritdoc />
    public async Task<PaymentOrderRecord?> GetOrderByAuthorityAsync(
        string authority,
        CancellationToken ct = default)
    {
        // A null, empty or whitespace authority returns null without touching the database.
        // Otherwise the value is trimmed before lookup.
        if (string.IsNullOrWhiteSpace(authority))
        {
            return null;
        }

        await using var auth = await _factory.OpenAuthAsync(ct);

        const string sql = """
            SELECT id           AS Id,
                   account      AS AccountId,
                   bnet_account AS BattlenetAccountId,
                   gateway      AS Gateway,
                   authority    AS Authority,
                   amount_rial  AS AmountRial,
                   amount_toman AS AmountToman,
                   coins        AS Coins,
                   `status`     AS `Status`,
                   ref_id       AS RefId,
                   card_pan     AS CardPan,
                   created_at   AS CreatedAt,
                   settled_at   AS SettledAt
              FROM payment_orders
             WHERE authority = @Authority
             LIMIT 1
            """;

        var row =
            (IDictionary<string, object?>?)await auth.QueryFirstOrDefaultAsync(
                new CommandDefinition(sql, new { Authority = authority.Trim() }, cancellationToken: ct));

        if (row is null)
        {
            return null;
        }

        return new PaymentOrderRecord
        {
            Id = Guid.TryParse(DbRow.Str(row, "Id"), out var id) ? id : Guid.Empty,
            AccountId = DbRow.Int(row, "AccountId"),
            BattlenetAccountId = DbRow.Int(row, "BattlenetAccountId"),
            Gateway = DbRow.Str(row, "Gateway"),
            Authority = DbRow.Str(row, "Authority"),
            AmountRial = DbRow.Long(row, "AmountRial"),
            AmountToman = DbRow.Long(row, "AmountToman"),
            Coins = DbRow.Int(row, "Coins"),
            Status = DbRow.Str(row, "Status"),
            RefId = DbRow.Str(row, "RefId"),
            CardPan = DbRow.Str(row, "CardPan"),
            CreatedAt = DbRow.Timestamp(row, "CreatedAt"),
            SettledAt = DbRow.Timestamp(row, "SettledAt"),
        };
    }

    /// <inheritdoc />
    public async Task<bool> TrySettleOrderAsync(
        Guid orderId,
        string status,
        string refId,
        string cardPan,
        CancellationToken ct = default)
    {
        // Runs on its own connection with no transaction, so it does not change the balance. The
        // caller decides what to do on true or false.
        await using var auth = await _factory.OpenAuthAsync(ct);

        // Guarded on status = 'pending' so a replayed verify/callback for an
        // order already settled (credited or failed) is a no-op. This is the
        // idempotency fence: the claim that the order was still pending and is
        // now transitioning wins exactly once.
        const string sql = """
            UPDATE payment_orders
               SET `status`  = @Status,
                   ref_id    = @RefId,
                   card_pan  = @CardPan,
                   settled_at = NOW()
             WHERE id = @Id
               AND `status` = 'pending'
            """;

        var affected = await auth.ExecuteAsync(
            new CommandDefinition(
                sql,
                new
                {
                    Id = orderId.ToString("D"),
                    Status = Clip(status, 16),
                    RefId = Clip(refId, 64),
                    CardPan = Clip(cardPan, 32),
                },
                cancellationToken: ct));

        // False means either no order has that id or its status was no longer 'pending'. The two
        // cases are not told apart.
        return affected > 0;
    }

    /// <summary>
    /// Cuts text to a column's width. Null or empty gives an empty string, and "abcdef" with max 4
    /// gives "abcd". Length counts UTF-16 code units, so a cut can split a surrogate pair.
    /// </summary>
    private static string Clip(string? value, int max)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        return value.Length > max ? value[..max] : value;
    }
}
