/*
 * Names one DBC file, flags whether it is required, and projects raw rows to objects.
 */
using EvdaNix.Api.Infrastructure.Dbc.Engine;

namespace EvdaNix.Api.Application.Abstractions.Dbc;

public interface IDbcSchema
{
    string FileName { get; }
    object Project(DbcRecord raw);
    bool Required { get; }
}
