/*
 * Holds an account id and email; Email defaults to empty rather than null.
 */
namespace EvdaNix.Api.Application.Abstractions.Persistence;

public sealed class BattlenetAccountRecord
{
    public int Id { get; init; }
    public string Email { get; init; } = string.Empty;
}
