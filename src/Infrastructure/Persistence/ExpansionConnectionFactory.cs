/*
 * Opens MySQL connections to the auth, characters or world database of an expansion, using
 * per-expansion connection strings from options that are reread on every call. EnabledExpansions
 * and DefaultExpansion let callers pick an expansion, while OpenAuthAsync picks its own through
 * ResolveAuthExpansion, which can differ from DefaultExpansion. Each returned connection is
 * already open, and the caller owns it and must dispose it.
 */
using Microsoft.Extensions.Options;
using MySqlConnector;
using EvdaNix.Api.Application.Configuration;
using EvdaNix.Api.Application.Constants;

namespace EvdaNix.Api.Infrastructure.Persistence;

public sealed class ExpansionConnectionFactory : IExpansionConnectionFactory
{
    private readonly IOptions<EvdaNixOptions> _options;

    public ExpansionConnectionFactory(IOptions<EvdaNixOptions> options)
    {
        _options = options;
    }

    public async Task<MySqlConnection> OpenAsync(
        ExpansionDatabase db,
        ExpansionKind expansion,
        CancellationToken ct = default)
    {
        var opts = _options.Value;
        // An expansion absent from Connections fails here with InvalidOperationException, before
        // any database call.
        if (!opts.Connections.TryGetValue(expansion, out var conn))
        {
            throw new InvalidOperationException($"No connection strings configured for {expansion}.");
        }

        // Any db value outside the three handled members throws ArgumentOutOfRangeException.
        var connectionString = db switch
        {
            ExpansionDatabase.Auth => conn.Auth,
            ExpansionDatabase.Characters => conn.Characters,
            ExpansionDatabase.World => conn.World,
            _ => throw new ArgumentOutOfRangeException(nameof(db))
        };

        var connection = new MySqlConnection(connectionString);
        await connection.OpenAsync(ct).ConfigureAwait(false);
        return connection;
    }

    public Task<MySqlConnection> OpenAuthAsync(CancellationToken ct = default) =>
        OpenAsync(ExpansionDatabase.Auth, ResolveAuthExpansion(), ct);

    /// <summary>Expansions with a configured <c>characters</c> connection, in schema order. No <c>auth</c> required per row.</summary>
    public IReadOnlyList<ExpansionKind> EnabledExpansions
    {
        get
        {
            var opts = _options.Value;
            var list = new List<ExpansionKind>(ExpansionSchema.Ordered.Count);
            foreach (var exp in ExpansionSchema.Ordered)
            {
                // An expansion with no Expansions entry counts as enabled; only an explicit entry
                // with Enabled set to false skips it.
                if (opts.Expansions.TryGetValue(exp, out var meta) && !meta.Enabled)
                {
                    continue;
                }

                // Only the Characters string is checked, so a listed expansion can lack World as
                // well as Auth.
                if (!opts.Connections.TryGetValue(exp, out var cs) || string.IsNullOrWhiteSpace(cs.Characters))
                {
                    continue;
                }

                list.Add(exp);
            }

            return list;
        }
    }

    public ExpansionKind DefaultExpansion
    {
        get
        {
            var opts = _options.Value;
            // Takes the first entry flagged Default, in the Expansions dictionary's enumeration
            // order, that has any Connections entry; Enabled and the individual strings are not
            // checked.
            var preferred = opts.Expansions
                .Where(kv => kv.Value.Default && opts.Connections.ContainsKey(kv.Key))
                .Select(kv => (ExpansionKind?)kv.Key)
                .FirstOrDefault();

            if (preferred is not null)
            {
                return preferred.Value;
            }

            var enabled = EnabledExpansions;
            // Falls back to the first enabled expansion, then to WOTLK when none is enabled, even
            // if WOTLK has no connections configured.
            return enabled.Count > 0 ? enabled[0] : ExpansionKind.WOTLK;
        }
    }

    private ExpansionKind ResolveAuthExpansion()
    {
        var opts = _options.Value;

        // Prefer configured default with a configured auth connection
        var fromDefault = opts.Expansions
            .Where(kv => kv.Value.Default && opts.Connections.TryGetValue(kv.Key, out var cs) && !string.IsNullOrWhiteSpace(cs.Auth))
            .Select(kv => (ExpansionKind?)kv.Key)
            .FirstOrDefault();

        if (fromDefault is not null)
        {
            return fromDefault.Value;
        }

        // Otherwise auth uses the first expansion in schema order with a non-blank Auth string,
        // whether or not that expansion is enabled.
        foreach (var exp in ExpansionSchema.Ordered)
        {
            if (opts.Connections.TryGetValue(exp, out var cs) && !string.IsNullOrWhiteSpace(cs.Auth))
            {
                return exp;
            }
        }

        throw new InvalidOperationException("No expansion has an Auth connection string configured under EvdaNix:Connections.");
    }
}
