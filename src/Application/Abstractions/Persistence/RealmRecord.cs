using EvdaNix.Api.Application.Constants;

namespace EvdaNix.Api.Application.Abstractions.Persistence;

/// <summary>
/// One row of <c>auth.realmlist</c>. <see cref="IsOnline"/> is derived here so the gating
/// rule lives in one place.
/// </summary>
public sealed class RealmRecord
{
    public required int Id { get; init; }
    public required string Name { get; init; }

    /// <summary>Null when the realm matches no supported expansion.</summary>
    public ExpansionKind? Expansion { get; init; }

    public string ShortName { get; init; } = string.Empty;
    public string Address { get; init; } = string.Empty;
    public int Port { get; init; }
    public int GamePort { get; init; }

    public int Icon { get; init; }
    public int Flag { get; init; }
    public int RealmFlags { get; init; }
    public int TimeZone { get; init; }
    public int AllowedSecurityLevel { get; init; }
    public float Population { get; init; }

    public bool Enabled { get; init; }
    public bool Hidden { get; init; }

    public int GameBuild { get; init; }
    public int GameBuildMin { get; init; }
    public int GameBuildMax { get; init; }

    public int RatesMin { get; init; }
    public int RatesMax { get; init; }

    public bool ChatEnabled { get; init; }
    public bool StatisticsEnabled { get; init; }

    public bool IsSupported => Expansion is not null;

    /// <summary>
    /// A disabled realm, or one restricted to a security level above 0, is treated as down.
    /// </summary>
    public bool IsOnline => Enabled && AllowedSecurityLevel == 0;
}
