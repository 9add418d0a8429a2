/*
 * The five expansion providers, constructed by ExpansionModules; each names its expansion and
 * hands its schema bundle to DbcProviderBase, which does the loading and the lookups.
 */
using Microsoft.Extensions.Options;
using EvdaNix.Api.Application.Abstractions.Dbc;
using EvdaNix.Api.Application.Configuration;
using EvdaNix.Api.Application.Constants;

namespace EvdaNix.Api.Infrastructure.Dbc.Providers;

public sealed class TbcDbcProvider(IDbcSchema[] schemas, IOptions<EvdaNixOptions> options, ILogger<TbcDbcProvider> log)
    : DbcProviderBase(ExpansionKind.TBC, schemas, options, log);

public sealed class WotlkDbcProvider(IDbcSchema[] schemas, IOptions<EvdaNixOptions> options, ILogger<WotlkDbcProvider> log)
    : DbcProviderBase(ExpansionKind.WOTLK, schemas, options, log);

public sealed class CataDbcProvider(IDbcSchema[] schemas, IOptions<EvdaNixOptions> options, ILogger<CataDbcProvider> log)
    : DbcProviderBase(ExpansionKind.CATA, schemas, options, log);

public sealed class MopDbcProvider(IDbcSchema[] schemas, IOptions<EvdaNixOptions> options, ILogger<MopDbcProvider> log)
    : DbcProviderBase(ExpansionKind.MOP, schemas, options, log);

public sealed class LegionDbcProvider(IDbcSchema[] schemas, IOptions<EvdaNixOptions> options, ILogger<LegionDbcProvider> log)
    : DbcProviderBase(ExpansionKind.LEGION, schemas, options, log);
