/*
 * Assembles one account's dashboard summary: it checks the id, loads the account, then reads the
 * wallet, the per-expansion character counts and the realmlist one after another. Each of those
 * three reads goes through a helper that logs any exception and returns an empty result.
 * BuildExpansionRows merges the counts and realms with the configured options and the connection
 * factory's live expansion set into five fixed rows. GetAsync then derives the totals, the
 * per-expansion counts and the unavailable list from those rows, and RankFor turns the donated
 * total into a label. Only an invalid id or a missing account makes the call fail.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using EvdaNix.Api.Application.Abstractions.Persistence;
using EvdaNix.Api.Application.Abstractions.Services;
using EvdaNix.Api.Application.Common;
using EvdaNix.Api.Application.Configuration;
using EvdaNix.Api.Application.Constants;
using EvdaNix.Api.Application.Dto.Account;
using EvdaNix.Api.Infrastructure.Persistence;

namespace EvdaNix.Api.Infrastructure.Services;

/// <summary>
/// Composes the account-panel dashboard from four read models:
/// the portal account itself, its shop wallet, its characters across the five
/// per-expansion databases, and the logon realmlist.
///
/// The expansion roster is driven by <see cref="EvdaNixOptions.Expansions"/> and the
/// live presence of a connected expansion (see
/// <see cref="IExpansionConnectionFactory.EnabledExpansions"/>). The per-expansion
/// scalar count fields are kept populated as well.
/// </summary>
public sealed class DashboardService : IDashboardService
{
    private readonly IAccountRepository _accounts;
    private readonly IWalletRepository _wallet;
    private readonly ICharacterRepository _characters;
    private readonly IRealmRepository _realms;
    /// <summary>
    /// Supplies EnabledExpansions, the live set that a configured expansion must also appear in
    /// before its row counts as enabled.
    /// </summary>
    private readonly IExpansionConnectionFactory _connections;
    private readonly EvdaNixOptions _options;
    private readonly ILogger<DashboardService> _log;

    public DashboardService(
        IAccountRepository accounts,
        IWalletRepository wallet,
        ICharacterRepository characters,
        IRealmRepository realms,
        IExpansionConnectionFactory connections,
        IOptions<EvdaNixOptions> options,
        ILogger<DashboardService> log)
    {
        _accounts = accounts;
        _wallet = wallet;
        _characters = characters;
        _realms = realms;
        _connections = connections;
        _options = options.Value;
        _log = log;
    }

    public async Task<Result<DashboardDto>> GetAsync(int accountId, CancellationToken ct = default)
    {
        // Ids of zero or below fail before any repository is called.
        if (accountId <= 0)
        {
            return Result.Fail<DashboardDto>("ACCOUNT_INVALID", "The account id is not valid.");
        }

        // This read is not wrapped like the other three, so an exception here propagates to the
        // caller, and a null result ends the call with a failure.
        var account = await _accounts.FindByIdAsync(accountId, ct).ConfigureAwait(false);
        if (account is null)
        {
            return Result.Fail<DashboardDto>("ACCOUNT_NOT_FOUND", "That account does not exist.");
        }

        // Each read degrades independently, so a failure in one source leaves its
        // part of the panel empty rather than failing the dashboard.
        var wallet = await ReadWalletAsync(accountId, ct).ConfigureAwait(false);
        var counts = await ReadCountsAsync(accountId, ct).ConfigureAwait(false);
        var realms = await ReadRealmsAsync(ct).ConfigureAwait(false);

        // The rows are built first because TotalCharacters, the five scalar counts and Unavailable
        // are all derived from them rather than from the raw counts.
        var expansions = BuildExpansionRows(counts, realms);

        // With no wallet, Email and BattlenetAccountId fall back to the account, IsActive defaults
        // to true and the money fields to 0. A wallet with a blank email also yields the account
        // email. Only Available rows feed TotalCharacters, so WOTLK 3 available plus CATA 2
        // disabled gives 3.
        var dto = new DashboardDto
        {
            AccountId = account.Id,
            Username = account.Username,
            Email = wallet is not null && !string.IsNullOrWhiteSpace(wallet.Email) ? wallet.Email : account.Email,
            BattlenetAccountId = wallet?.BattlenetAccountId ?? account.BattlenetAccountId ?? default,
            IsActive = wallet?.Active ?? true,
            JoinDate = account.Joindate ?? default,
            LastIp = account.LastIp ?? string.Empty,
            ExpansionLevel = account.Expansion,
            Balance = wallet?.Balance ?? 0,
            Currency = _options.Shop.Currency,
            Karma = wallet?.Karma ?? 0,
            Donated = wallet?.Donated ?? 0,
            // dp/vp mirror the donated total and karma.
            Dp = wallet?.Donated ?? 0,
            Vp = wallet?.Karma ?? 0,
            TotalCharacters = expansions.Where(r => r.Available).Sum(r => r.Characters),
            TbcCharacters = CountFor(expansions, ExpansionKind.TBC),
            WotlkCharacters = CountFor(expansions, ExpansionKind.WOTLK),
            CataCharacters = CountFor(expansions, ExpansionKind.CATA),
            MopCharacters = CountFor(expansions, ExpansionKind.MOP),
            LegionCharacters = CountFor(expansions, ExpansionKind.LEGION),
            Expansions = expansions,
            Rank = RankFor(wallet?.Donated ?? 0),
            // Enabled but without character data this run.
            Unavailable = expansions.Where(r => r.Enabled && !r.Available).Select(r => r.Slug).ToList(),
            GeneratedAt = DateTimeOffset.UtcNow,
        };

        return Result.Ok(dto);
    }

    /// <summary>
    /// The wallet row may not exist yet for a fresh account.
    /// A read failure also degrades to "no wallet" instead of failing the dashboard.
    /// </summary>
    private async Task<WalletRecord?> ReadWalletAsync(int accountId, CancellationToken ct)
    {
        try
        {
            return await _wallet.GetWalletAsync(accountId, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Dashboard: wallet read failed for account {AccountId}.", accountId);
            return null;
        }
    }

    /// <summary>
    /// Character counts across all expansions. A read failure degrades to no counts,
    /// so the panel still renders.
    /// </summary>
    private async Task<IReadOnlyList<AccountCharacterCount>> ReadCountsAsync(int accountId, CancellationToken ct)
    {
        try
        {
            return await _characters.CountByAccountAllExpansionsAsync(accountId, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Dashboard: character counts failed for account {AccountId}.", accountId);
            return Array.Empty<AccountCharacterCount>();
        }
    }

    /// <summary>
    /// The logon <c>realmlist</c> carries one row per expansion. Keyed by expansion;
    /// a read failure degrades to configured values only.
    /// </summary>
    private async Task<Dictionary<ExpansionKind, RealmRecord>> ReadRealmsAsync(CancellationToken ct)
    {
        var map = new Dictionary<ExpansionKind, RealmRecord>();
        try
        {
            var realms = await _realms.GetAllAsync(ct).ConfigureAwait(false);
            // Rows without an expansion are dropped, enabled rows sort ahead of disabled ones and
            // then by ascending Id, and TryAdd keeps the first row per expansion. For example,
            // WOTLK rows with Id 3 disabled and Id 7 enabled keep Id 7, and two enabled rows with
            // Id 4 and Id 9 keep Id 4.
            foreach (var realm in realms
                         .Where(r => r.Expansion.HasValue)
                         .OrderByDescending(r => r.Enabled)
                         .ThenBy(r => r.Id))
            {
                map.TryAdd(realm.Expansion!.Value, realm);
            }
        }
        catch (Exception ex)
        {
            // The exception is logged and the map is returned with whatever it already holds,
            // which is nothing when the fetch itself failed. Each row then takes its name from
            // configuration or from the enum.
            _log.LogWarning(ex, "Dashboard: realmlist read failed.");
        }

        return map;
    }

    /// <summary>
    /// Builds one expansion row per known <see cref="ExpansionKind"/>. A row is
    /// <c>Available</c> only when it is configured-enabled, present in the live registry,
    /// and has character data. Identity prefers the realmlist, then configuration, then the
    /// enum name so the row is never blank.
    /// </summary>
    private List<DashboardExpansionDto> BuildExpansionRows(
        IReadOnlyList<AccountCharacterCount> counts,
        Dictionary<ExpansionKind, RealmRecord> realms)
    {
        // This is built outside any try, so counts must hold at most one entry per expansion,
        // because ToDictionary throws on a duplicate key.
        var byKind = counts.ToDictionary(c => c.Expansion, c => c.Count);
        var live = _connections.EnabledExpansions.ToHashSet();

        var rows = new List<DashboardExpansionDto>(5);
        foreach (var kind in new[] { ExpansionKind.TBC, ExpansionKind.WOTLK, ExpansionKind.CATA, ExpansionKind.MOP, ExpansionKind.LEGION })
        {
            // A missing configuration entry leaves config null, which makes the row disabled with
            // MaxLevel 0.
            _options.Expansions.TryGetValue(kind, out var config);
            // The configured flag and the live registry must both agree; either one alone leaves
            // Enabled false.
            var enabled = config?.Enabled == true && live.Contains(kind);

            // hasCount separates missing data from a real zero. An expansion with no entry is
            // never Available, while one reporting 0 characters is Available and so is not listed
            // in Unavailable.
            var hasCount = byKind.TryGetValue(kind, out var characters);
            realms.TryGetValue(kind, out var realm);

            rows.Add(new DashboardExpansionDto
            {
                Expansion = kind,
                Slug = kind.ToUrlSlug(),
                RealmName = FirstNonEmpty(realm?.Name, config?.RealmlistName, kind.ToString()),
                RealmId = realm?.Id ?? 0,
                GameBuild = realm?.GameBuild ?? 0,
                Enabled = enabled,
                Online = realm?.IsOnline ?? false,
                Characters = hasCount ? characters : 0,
                MaxLevel = config?.MaxCharacterLevel ?? 0,
                Available = enabled && hasCount,
            });
        }

        return rows;
    }

    /// <summary>
    /// Returns the row's characters only when the row is Available, which keeps each scalar field
    /// consistent with TotalCharacters. A missing or unavailable row gives 0.
    /// </summary>
    private static int CountFor(List<DashboardExpansionDto> rows, ExpansionKind kind)
    {
        var row = rows.FirstOrDefault(r => r.Expansion == kind);
        return row is { Available: true } ? row.Characters : 0;
    }

    /// <summary>
    /// Returns the first candidate that is not null, empty or whitespace, so (" ", "Alpha",
    /// "WOTLK") gives "Alpha". With every candidate blank it returns an empty string, although
    /// BuildExpansionRows always passes the enum name last.
    /// </summary>
    private static string FirstNonEmpty(params string?[] candidates)
    {
        foreach (var candidate in candidates)
        {
            if (!string.IsNullOrWhiteSpace(candidate))
            {
                return candidate!;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Maps the donated total to the panel's rank label.
    /// </summary>
    private static string RankFor(int donated)
    {
        // The thresholds are checked from highest down and are inclusive, so 500_000 gives
        // Champion, 99_999 gives Supporter, and 0 or any negative total gives Player.
        if (donated >= 1_000_000)
        {
            return "Legend";
        }

        if (donated >= 500_000)
        {
            return "Champion";
        }

        if (donated >= 100_000)
        {
            return "Veteran";
        }

        if (donated >= 10_000)
        {
            return "Supporter";
        }

        return "Player";
    }
}
