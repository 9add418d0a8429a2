namespace EvdaNix.Api.Application.Abstractions.Persistence;

/// <summary>
/// One gem socket of an item template: its <paramref name="Color"/> flag and its
/// <paramref name="Content"/> value.
/// </summary>
public sealed record ItemSocketEntry(int Color, int Content);
