/*
 * Gives one IDbcProvider per ExpansionKind, either by direct kind or through a slug whose lookup
 * may fail.
 */
using EvdaNix.Api.Application.Constants;

namespace EvdaNix.Api.Application.Abstractions.Dbc;

public interface IDbcProviderFactory
{
    IDbcProvider GetProvider(ExpansionKind kind);
    bool TryResolve(string slug, out IDbcProvider? provider);
    IReadOnlyDictionary<ExpansionKind, IDbcProvider> Providers { get; }
}
