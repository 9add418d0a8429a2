/*
 * The registered IDbcProvider instances (one per enabled expansion, see ExpansionModules) by
 * expansion, and by URL slug.
 */
using EvdaNix.Api.Application.Abstractions.Dbc;
using EvdaNix.Api.Application.Constants;

namespace EvdaNix.Api.Infrastructure.Dbc;

public sealed class DbcProviderFactory : IDbcProviderFactory
{
    public DbcProviderFactory(IEnumerable<IDbcProvider> providers)
    {
        Providers = providers.ToDictionary(p => p.Expansion);
    }

    public IReadOnlyDictionary<ExpansionKind, IDbcProvider> Providers { get; }

    /// <exception cref="KeyNotFoundException">The expansion is not enabled.</exception>
    public IDbcProvider GetProvider(ExpansionKind kind) => Providers[kind];

    public bool TryResolve(string slug, out IDbcProvider? provider)
    {
        provider = null;
        return ExpansionKindExtensions.TryParseSlug(slug, out var kind) && Providers.TryGetValue(kind, out provider);
    }
}
