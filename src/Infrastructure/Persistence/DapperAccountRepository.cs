/*
 * Reads and writes the auth database's `account` rows and their linked `battlenet_accounts` rows.
 * Reads take every column of the account row, so whichever password columns the server's layout
 * has (sha_pass_hash, salt/verifier, s/v) land in the record; a battlenet email matches a lookup
 * by name too. CreateAsync writes only the columns the record fills.
 */
using Dapper;
using EvdaNix.Api.Application.Abstractions.Persistence;
using EvdaNix.Api.Infrastructure.Auth;

namespace EvdaNix.Api.Infrastructure.Persistence;

public sealed class DapperAccountRepository : IAccountRepository
{
    /// <summary>
    /// The LEFT JOIN keeps accounts that have no battlenet row, and for those bnet_email and
    /// bnet_sha_pass_hash come back null. The aliases keep these two columns apart from the
    /// account's own email and sha_pass_hash, which a.* also returns.
    /// </summary>
    private const string SelectSql = """
        SELECT a.*, b.email AS bnet_email, b.sha_pass_hash AS bnet_sha_pass_hash
          FROM account a
          LEFT JOIN battlenet_accounts b ON b.id = a.battlenet_account
        """;

    private readonly IExpansionConnectionFactory _factory;

    public DapperAccountRepository(IExpansionConnectionFactory factory) => _factory = factory;

    /// <summary>
    /// One battlenet email can match several accounts, so ORDER BY a.id LIMIT 1 picks the lowest
    /// id. The same rule settles a clash where one account's username equals another account's
    /// battlenet email.
    /// </summary>
    public Task<AccountRecord?> FindByUsernameAsync(string username, CancellationToken ct = default) =>
        FindAsync($"{SelectSql} WHERE a.username = @Key OR b.email = @Key ORDER BY a.id LIMIT 1", username, ct);

    /// <summary>
    /// There is no LIMIT here; QueryFirstOrDefaultAsync in FindAsync takes the first row.
    /// </summary>
    public Task<AccountRecord?> FindByIdAsync(int accountId, CancellationToken ct = default) =>
        FindAsync($"{SelectSql} WHERE a.id = @Key", accountId, ct);

    public async Task<int> CreateAsync(AccountRecord account, CancellationToken ct = default)
    {
        var m = account.Password;
        // Null entries are dropped, so only the columns this record fills appear in the INSERT,
        // and the rest take the table's defaults. Example: a record with only Username, Email and
        // ShaPassHash set gives INSERT INTO account (`username`, `email`, `reg_mail`,
        // `sha_pass_hash`) VALUES (@username, @email, @reg_mail, @sha_pass_hash).
        var values = new Dictionary<string, object?>
        {
            ["username"] = account.Username,
            ["email"] = account.Email,
            ["reg_mail"] = account.Email,
            ["joindate"] = account.Joindate?.UtcDateTime,
            ["last_ip"] = account.LastIp,
            ["battlenet_account"] = account.BattlenetAccountId,
            ["battlenet_index"] = account.BattlenetAccountId is null ? null : 1,
            ["sha_pass_hash"] = m.ShaPassHash,
            ["salt"] = m.Salt,
            ["verifier"] = m.Verifier,
            ["s"] = m.S,
            ["v"] = m.V,
        }.Where(kv => kv.Value is not null).ToDictionary();

        // Column and parameter names both come from the dictionary keys, which are the fixed
        // literals above, so record values travel only as parameters. SELECT LAST_INSERT_ID() runs
        // on the same connection, and its result is the id returned.
        var sql = $"INSERT INTO account ({string.Join(", ", values.Keys.Select(k => $"`{k}`"))}) " +
                  $"VALUES ({string.Join(", ", values.Keys.Select(k => "@" + k))}); SELECT LAST_INSERT_ID();";
        await using var conn = await _factory.OpenAuthAsync(ct).ConfigureAwait(false);
        return await conn.ExecuteScalarAsync<int>(
            new CommandDefinition(sql, new DynamicParameters(values), cancellationToken: ct)).ConfigureAwait(false);
    }

    public async Task UpdateLastLoginAsync(int accountId, string? ip, CancellationToken ct = default)
    {
        await using var conn = await _factory.OpenAuthAsync(ct).ConfigureAwait(false);
        // COALESCE keeps the stored last_ip when ip is null. last_login takes the database
        // server's clock through NOW().
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE account SET last_login = NOW(), last_ip = COALESCE(@Ip, last_ip) WHERE id = @Id",
            new { Id = accountId, Ip = ip }, cancellationToken: ct)).ConfigureAwait(false);
    }

    public async Task<int> CreateBattlenetAccountAsync(string email, string shaPassHash, CancellationToken ct = default)
    {
        await using var conn = await _factory.OpenAuthAsync(ct).ConfigureAwait(false);
        // Returns the new battlenet id from LAST_INSERT_ID(). No account is linked here;
        // CreateAsync writes the link when BattlenetAccountId is set.
        return await conn.ExecuteScalarAsync<int>(new CommandDefinition(
            "INSERT INTO battlenet_accounts (email, sha_pass_hash) VALUES (@Email, @Hash); SELECT LAST_INSERT_ID();",
            new { Email = email, Hash = shaPassHash }, cancellationToken: ct)).ConfigureAwait(false);
    }

    private async Task<AccountRecord?> FindAsync(string sql, object key, CancellationToken ct)
    {
        await using var conn = await _factory.OpenAuthAsync(ct).ConfigureAwait(false);
        // Dapper's untyped rows can be read as IDictionary<string, object>. That lets the mapping
        // look up columns by name whether or not this server's layout has them.
        var row = (IDictionary<string, object>?)await conn.QueryFirstOrDefaultAsync(
            new CommandDefinition(sql, new { Key = key }, cancellationToken: ct)).ConfigureAwait(false);
        if (row is null) return null;

        // Email prefers the battlenet email when it is non-empty and otherwise falls back to
        // account.email.
        var bnetEmail = DbRow.Str(row, "bnet_email");
        // BattlenetAccountId below stays null unless this value is positive.
        var bnetId = DbRow.Int(row, "battlenet_account");
        // Salt and Verifier use TryGetValue plus `as byte[]`, so a missing column, or a value that
        // isn't a byte array, yields null instead of throwing.
        return new AccountRecord
        {
            Id = DbRow.Int(row, "id"),
            Username = DbRow.Str(row, "username"),
            Email = bnetEmail.Length > 0 ? bnetEmail : DbRow.Str(row, "email"),
            Expansion = DbRow.Int(row, "expansion"),
            Joindate = DbRow.Timestamp(row, "joindate"),
            LastIp = DbRow.Str(row, "last_ip"),
            BattlenetAccountId = bnetId > 0 ? bnetId : null,
            Password = new PasswordMaterial
            {
                ShaPassHash = DbRow.Str(row, "sha_pass_hash"),
                Salt = row.TryGetValue("salt", out var salt) ? salt as byte[] : null,
                Verifier = row.TryGetValue("verifier", out var verifier) ? verifier as byte[] : null,
                S = DbRow.Str(row, "s"),
                V = DbRow.Str(row, "v"),
                BnetShaPassHash = DbRow.Str(row, "bnet_sha_pass_hash"),
            },
        };
    }
}
