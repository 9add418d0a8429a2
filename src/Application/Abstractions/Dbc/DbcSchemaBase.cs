using EvdaNix.Api.Infrastructure.Dbc.Engine;

namespace EvdaNix.Api.Application.Abstractions.Dbc;

/// <summary>DBC schema that projects raw records into a typed read model.</summary>
public interface IDbcSchema<out TRecord> : IDbcSchema
{
    /// <summary>Projects a raw DBC record into the strongly-typed read model.</summary>
    TRecord ProjectTyped(DbcRecord raw);

    object IDbcSchema.Project(DbcRecord raw) => ProjectTyped(raw);
}

/// <summary>Base class for typed DBC schemas.</summary>
public abstract class DbcSchemaBase<TRecord> : IDbcSchema<TRecord>
{
    public abstract string FileName { get; }

    public abstract TRecord ProjectTyped(DbcRecord raw);

    /// <summary>Whether the DBC file is required. Default true.</summary>
    public virtual bool Required => true;
}
