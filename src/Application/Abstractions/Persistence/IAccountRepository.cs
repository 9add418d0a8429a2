/*
 * Reads and writes account rows. Lookups by username or id return null when absent, and
 * CreateAsync returns the new id. A separate call adds the linked battlenet_accounts row.
 */
namespace EvdaNix.Api.Application.Abstractions.Persistence;

public interface IAccountRepository
{
    Task<AccountRecord?> FindByUsernameAsync(string username, CancellationToken ct = default);
    Task<AccountRecord?> FindByIdAsync(int accountId, CancellationToken ct = default);
    Task<int> CreateAsync(AccountRecord account, CancellationToken ct = default);
    /// <summary>
    /// The ip is nullable, so last-login updates still run when no address is known.
    /// </summary>
    Task UpdateLastLoginAsync(int accountId, string? ip, CancellationToken ct = default);

    /// <summary>Inserts a battlenet_accounts row for a new account. Returns the new ID.</summary>
    Task<int> CreateBattlenetAccountAsync(string email, string shaPassHash, CancellationToken ct = default);
}
