using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using EvdaNix.Api.Application.Abstractions.Dbc;
using EvdaNix.Api.Application.Configuration;
using EvdaNix.Api.Application.Constants;
using EvdaNix.Api.Infrastructure.Dbc.Providers;

namespace EvdaNix.Api.Infrastructure.Dbc;

/// <summary>
/// DI glue that wires up one DBC provider per supported expansion.
/// Expansions marked as enabled in configuration are registered.
/// If nothing is enabled the API still starts; the omission is reported.
/// </summary>
public static class ExpansionModules
{
    /// <summary>Factory map: expansion -> provider, schema bundle, logger-capable ctor.</summary>
    public static readonly IReadOnlyDictionary<ExpansionKind, Func<IServiceProvider, IDbcProvider>> Factories =
        new Dictionary<ExpansionKind, Func<IServiceProvider, IDbcProvider>>
        {
            // --- TBC / WotLK / Cataclysm / MoP / Legion
            [ExpansionKind.TBC] = sp => new TbcDbcProvider(
                DbcSchemaBundles.For(ExpansionKind.TBC), Opt(sp), Log<TbcDbcProvider>(sp)),

            [ExpansionKind.WOTLK] = sp => new WotlkDbcProvider(
                DbcSchemaBundles.For(ExpansionKind.WOTLK), Opt(sp), Log<WotlkDbcProvider>(sp)),

            [ExpansionKind.CATA] = sp => new CataDbcProvider(
                DbcSchemaBundles.For(ExpansionKind.CATA), Opt(sp), Log<CataDbcProvider>(sp)),

            [ExpansionKind.MOP] = sp => new MopDbcProvider(
                DbcSchemaBundles.For(ExpansionKind.MOP), Opt(sp), Log<MopDbcProvider>(sp)),

            [ExpansionKind.LEGION] = sp => new LegionDbcProvider(
                DbcSchemaBundles.For(ExpansionKind.LEGION), Opt(sp), Log<LegionDbcProvider>(sp)),
        };

    /// <summary>
    /// Registers exactly the expansions configured under
    /// <c>EvdaNix:Expansions</c> as enabled. Warns when zero are enabled so the
    /// operator notices instead of silently running with no DBC catalog.
    /// </summary>
    public static IServiceCollection AddActiveExpansionDbcProviders(
        this IServiceCollection services,
        IConfiguration config)
    {
        var map = config.GetSection("EvdaNix:Expansions")
                        .Get<Dictionary<ExpansionKind, ExpansionOptions>>()
                        ?? new();

        var registered = 0;
        foreach (var (exp, factory) in Factories)
        {
            if (map.TryGetValue(exp, out var opt) && opt.Enabled)
            {
                services.AddSingleton<IDbcProvider>(factory);
                registered++;
            }
        }

        if (registered == 0)
        {
            // Loud but non-fatal: keeps local dev usable while making misconfig obvious.
            Console.Error.WriteLine(
                "[WARN] No expansion is enabled under EvdaNix:Expansions; the API will " +
                "start with no DBC providers. Enable at least one (e.g. CATA) in " +
                "appsettings.json.");
        }

        return services;
    }

    private static IOptions<EvdaNixOptions> Opt(IServiceProvider sp) =>
        sp.GetRequiredService<IOptions<EvdaNixOptions>>();

    private static Microsoft.Extensions.Logging.ILogger<T> Log<T>(IServiceProvider sp)
        => sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<T>>();
}
