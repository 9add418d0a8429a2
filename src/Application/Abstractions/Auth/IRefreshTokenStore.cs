/*
 * Declares refresh-token storage keyed by jti. IssueAsync records a token for an account with its
 * expiry. GetAsync returns the record, or null for an unknown jti. RevokeAsync marks it revoked,
 * and IsActiveAsync reports whether it is still active.
 */
namespace EvdaNix.Api.Application.Abstractions.Auth;

public sealed class RefreshTokenRecord
{
    public required string Jti { get; init; }
    public required int AccountId { get; init; }
    public required DateTimeOffset IssuedAt { get; init; }
    public required DateTimeOffset ExpiresAt { get; init; }
    /// <summary>
    /// IsRevoked and ReplacedByJti are the only settable members. A loaded record can therefore
    /// change its revocation state while its identity and timestamps stay fixed.
    /// </summary>
    public required bool IsRevoked { get; set; }
    public string? ReplacedByJti { get; set; }
}

public interface IRefreshTokenStore
{
    Task<RefreshTokenRecord> IssueAsync(int accountId, string jti, DateTimeOffset expiresAt, CancellationToken ct = default);
    Task<RefreshTokenRecord?> GetAsync(string jti, CancellationToken ct = default);
    Task RevokeAsync(string jti, CancellationToken ct = default);
    Task<bool> IsActiveAsync(string jti, CancellationToken ct = default);
}
