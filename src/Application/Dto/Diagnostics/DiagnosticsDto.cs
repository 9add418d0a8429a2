namespace EvdaNix.Api.Application.Dto.Diagnostics;

/// <summary>Health of a single database.</summary>
public sealed class DatabaseHealthDto
{
    public required string Database { get; init; }
    public bool Configured { get; init; }
    public bool Reachable { get; init; }
    public long LatencyMs { get; init; } = -1;
    public string Error { get; init; } = string.Empty;
}

/// <summary>Health of one expansion's data and databases.</summary>
public sealed class ExpansionHealthDto
{
    public required string Expansion { get; init; }
    public required string ExpansionName { get; init; }
    public bool Enabled { get; init; }
    public bool IsDefault { get; init; }
    public string Core { get; init; } = string.Empty;
    public int GameBuild { get; init; }
    public int MaxLevel { get; init; }

    /// <summary>Per-database reachability.</summary>
    public required IReadOnlyList<DatabaseHealthDto> Databases { get; init; }

    /// <summary>Whether a DBC set is loaded for the expansion.</summary>
    public bool DbcLoaded { get; init; }
    public int DbcFileCount { get; init; }

    /// <summary>Character count for the expansion.</summary>
    public long? CharacterCount { get; init; }

    /// <summary>Currently online characters.</summary>
    public long? OnlineCount { get; init; }

    /// <summary>True when the expansion is healthy.</summary>
    public bool Healthy { get; init; }
}

/// <summary>Whole-system health rollup.</summary>
public sealed class SystemHealthDto
{
    /// <summary>Overall status.</summary>
    public required string Status { get; init; }

    public string Environment { get; init; } = string.Empty;
    public string Version { get; init; } = string.Empty;

    /// <summary>Process uptime in seconds.</summary>
    public long UptimeSeconds { get; init; }

    /// <summary>Process uptime as a human-readable string.</summary>
    public string Uptime { get; init; } = string.Empty;

    /// <summary>Managed memory in use, in megabytes.</summary>
    public long ManagedMemoryMb { get; init; }

    public required DatabaseHealthDto Auth { get; init; }
    public long? AccountCount { get; init; }
    public int? RealmCount { get; init; }

    public required IReadOnlyList<ExpansionHealthDto> Expansions { get; init; }

    /// <summary>Human-readable problem summaries, if any.</summary>
    public IReadOnlyList<string> Problems { get; init; } = Array.Empty<string>();

    public DateTimeOffset GeneratedAt { get; init; } = DateTimeOffset.UtcNow;
}
