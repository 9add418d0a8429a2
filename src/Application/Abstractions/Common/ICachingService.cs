namespace EvdaNix.Api.Application.Abstractions.Common;

/// <summary>
/// Transport-agnostic caching contract. Keys are plain strings; callers own
/// their own key namespace convention (e.g. "dbc:{slug}:{type}:{key}" or
/// "characters:{guid}").
/// </summary>
public interface ICachingService
{
    /// <summary>Returns the cached value or default when absent/expired.</summary>
    TValue? Get<TValue>(string key);

    /// <summary>Tries to get a cached value. Returns false when absent/expired.</summary>
    bool TryGet<TValue>(string key, out TValue? value);

    /// <summary>
    /// Gets the cached value, or computes it via <paramref name="factory"/> and caches the result.
    /// </summary>
    Task<TValue?> GetOrCreateAsync<TValue>(
        string key,
        Func<CancellationToken, Task<TValue>> factory,
        TimeSpan? absoluteExpirationRelativeToNow = null,
        TimeSpan? slidingExpiration = null,
        CancellationToken cancellationToken = default);

    /// <summary>Caches or overwrites a value with an optional TTL.</summary>
    void Set<TValue>(string key, TValue value, TimeSpan? ttl = null);

    /// <summary>Evicts a single cached entry. No-op when absent.</summary>
    void Remove(string key);

    /// <summary>
    /// Evicts every entry whose key starts with <paramref name="prefix"/>.
    /// </summary>
    void RemoveByPrefix(string prefix);
}
