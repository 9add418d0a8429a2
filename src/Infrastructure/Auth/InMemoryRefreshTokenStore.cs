/*
 * Keeps refresh tokens in process memory, keyed by jti; they are lost when the program stops, which
 * signs everyone out. GetAsync hands back the stored record itself, so setting ReplacedByJti on it
 * is kept.
 */
using System.Collections.Concurrent;
using EvdaNix.Api.Application.Abstractions.Auth;

namespace EvdaNix.Api.Infrastructure.Auth;

public sealed class InMemoryRefreshTokenStore : IRefreshTokenStore
{
    private readonly ConcurrentDictionary<string, RefreshTokenRecord> _tokens = new();

    public Task<RefreshTokenRecord> IssueAsync(int accountId, string jti, DateTimeOffset expiresAt, CancellationToken ct = default)
    {
        var record = new RefreshTokenRecord
        {
            Jti = jti,
            AccountId = accountId,
            IssuedAt = DateTimeOffset.UtcNow,
            ExpiresAt = expiresAt,
            IsRevoked = false,
        };
        _tokens[jti] = record;
        return Task.FromResult(record);
    }

    public Task<RefreshTokenRecord?> GetAsync(string jti, CancellationToken ct = default) =>
        Task.FromResult(_tokens.GetValueOrDefault(jti));

    public Task RevokeAsync(string jti, CancellationToken ct = default)
    {
        if (_tokens.TryGetValue(jti, out var record)) record.IsRevoked = true;
        return Task.CompletedTask;
    }

    public Task<bool> IsActiveAsync(string jti, CancellationToken ct = default) =>
        Task.FromResult(_tokens.TryGetValue(jti, out var r) && !r.IsRevoked && r.ExpiresAt > DateTimeOffset.UtcNow);
}
