/*
 * The EvdaNix settings section: per-expansion connection strings and server settings, the game
 * data files and the store.
 */
using EvdaNix.Api.Application.Constants;

namespace EvdaNix.Api.Application.Configuration;

public sealed class EvdaNixOptions
{
    public const string SectionName = "EvdaNix";

    public string Environment { get; set; } = "Production";
    public Dictionary<ExpansionKind, ExpansionConnections> Connections { get; set; } = new();
    public Dictionary<ExpansionKind, ExpansionOptions> Expansions { get; set; } = new();
    public DbcOptions Dbc { get; set; } = new();
    public ShopOptions Shop { get; set; } = new();
}

public sealed class ExpansionConnections
{
    public string Auth { get; set; } = string.Empty;
    public string Characters { get; set; } = string.Empty;
    public string World { get; set; } = string.Empty;
}

/// <summary>The world server's remote console for one expansion.</summary>
public sealed class SoapOptions
{
    public bool Enabled { get; set; }
    public string Url { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string Namespace { get; set; } = "urn:TC";
    public int TimeoutSeconds { get; set; } = 15;
}
