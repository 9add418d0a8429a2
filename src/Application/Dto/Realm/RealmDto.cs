namespace EvdaNix.Api.Application.Dto.Realm;

/// <summary>
/// Public realm information.
/// </summary>
public sealed class RealmDto
{
    /// <summary>Realm identifier.</summary>
    public required int Id { get; init; }

    /// <summary>Display name.</summary>
    public required string Name { get; init; }

    /// <summary>Short display name, empty when none is stored.</summary>
    public string ShortName { get; init; } = string.Empty;

    /// <summary>
    /// Public address for the world server connection.
    /// </summary>
    public string Address { get; init; } = string.Empty;

    /// <summary>Authentication server port.</summary>
    public int Port { get; init; }

    /// <summary>World server game port. 0 when unknown.</summary>
    public int GamePort { get; init; }

    /// <summary>Realm expansion string.</summary>
    public string Expansion { get; init; } = string.Empty;

    /// <summary>Human-readable expansion name.</summary>
    public string ExpansionName { get; init; } = string.Empty;

    /// <summary>Server core the realm runs on.</summary>
    public string Core { get; init; } = string.Empty;

    /// <summary>Realm type.</summary>
    public string Type { get; init; } = string.Empty;

    /// <summary>
    /// Game build advertised by the realm, with the accepted build range.
    /// </summary>
    public int GameBuild { get; init; }
    public int GameBuildMin { get; init; }
    public int GameBuildMax { get; init; }

    /// <summary>
    /// Whether the Api has a DBC dataset loaded for this realm's
    /// expansion.
    /// </summary>
    public bool Supported { get; init; }

    /// <summary>
    /// Max character level for the expansion.
    /// </summary>
    public int MaxLevel { get; init; }

    /// <summary>
    /// True when the realm's world server is online.
    /// </summary>
    public bool Online { get; init; }

    /// <summary>True when the realm is enabled.</summary>
    public bool Enabled { get; init; }

    /// <summary>True when the realm is hidden from the public
    /// realm-select UI.</summary>
    public bool Hidden { get; init; }

    /// <summary>Minimum account security level required to select
    /// this realm.</summary>
    public int AllowedSecurityLevel { get; init; }

    /// <summary>
    /// Realm icon value.
    /// </summary>
    public int Icon { get; init; }

    /// <summary>
    /// Realm flags bitmask. Decoding is left to the client.
    /// </summary>
    public int Flags { get; init; }

    /// <summary>Realm timezone value.</summary>
    public int TimeZone { get; init; }

    /// <summary>Population level.</summary>
    public float Population { get; init; }

    /// <summary>Rates range the realm exposes.</summary>
    public int RatesMin { get; init; }
    public int RatesMax { get; init; }

    /// <summary>True when chat is enabled for this realm.</summary>
    public bool ChatEnabled { get; init; }

    /// <summary>True when statistics are collected for this realm.</summary>
    public bool StatisticsEnabled { get; init; }

    /// <summary>Total character count on the realm.</summary>
    public int? Characters { get; init; }

    /// <summary>Currently online character count on the realm.</summary>
    public int? PlayersOnline { get; init; }
}

/// <summary>
/// Live status snapshot — DB latency, optional world-server probe,
/// and connection-level health.
/// </summary>
public sealed class RealmStatusDto
{
    public required RealmDto Realm { get; init; }

    public bool DatabaseReachable { get; init; }
    public long DatabaseLatencyMs { get; init; } = -1;
    public string DatabaseError { get; init; } = string.Empty;

    public bool WorldServerChecked { get; init; }

    /// <summary>Reachability of the world server.</summary>
    public bool WorldServerReachable { get; init; }

    /// <summary>Free-form server info line when available.</summary>
    public string WorldServerInfo { get; init; } = string.Empty;

    /// <summary>Server uptime as a human-readable string, or
    /// empty when unavailable.</summary>
    public string Uptime { get; init; } = string.Empty;

    /// <summary>Players currently online as reported by the realm.</summary>
    public int? PlayersOnlineReported { get; init; }
}

/// <summary>Envelope around the realm list.</summary>
public sealed class RealmListDto
{
    public required IReadOnlyList<RealmDto> Realms { get; init; }

    public int Total { get; init; }
    public int Supported { get; init; }
    public int Online { get; init; }

    /// <summary>Names of realms that were expected but not found.</summary>
    public IReadOnlyList<string> MissingRealms { get; init; } = Array.Empty<string>();

    /// <summary>UTC timestamp the snapshot was generated at.</summary>
    public DateTimeOffset GeneratedAt { get; init; }
}
