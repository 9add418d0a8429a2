/*
 * Opens MySqlConnector connections: OpenAsync picks a database by ExpansionDatabase and
 * ExpansionKind, while OpenAuthAsync needs no expansion.
 */
using MySqlConnector;
using EvdaNix.Api.Application.Constants;

namespace EvdaNix.Api.Infrastructure.Persistence;

/// <summary>
/// Routes a query to the database that holds its data.
/// </summary>
public enum ExpansionDatabase
{
    /// <summary>
    /// Auth is zero, so it is the default ExpansionDatabase value.
    /// </summary>
    Auth,
    Characters,
    World
}

public interface IExpansionConnectionFactory
{
    Task<MySqlConnection> OpenAsync(ExpansionDatabase db, ExpansionKind expansion, CancellationToken ct = default);
    /// <summary>
    /// Reaches the auth database without an ExpansionKind, unlike OpenAsync.
    /// </summary>
    Task<MySqlConnection> OpenAuthAsync(CancellationToken ct = default);

    /// <summary>
    /// Expansions that are enabled.
    /// Shared code iterates this instead of hard-coding expansion ids.
    /// </summary>
    IReadOnlyList<ExpansionKind> EnabledExpansions { get; }

    /// <summary>
    /// The expansion assumed when a realm row does not name one.
    /// </summary>
    ExpansionKind DefaultExpansion { get; }
}
