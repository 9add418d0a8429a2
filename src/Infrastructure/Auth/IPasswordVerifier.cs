/*
 * Generate returns nothing, so its output ends up in the AccountRecord passed in. EmulatorType has
 * Hex as its zero default.
 */
using EvdaNix.Api.Application.Abstractions.Persistence;

namespace EvdaNix.Api.Infrastructure.Auth;

/// <summary>
/// Verifies and generates account passwords for the supported hash schemes.
/// </summary>
public interface IPasswordVerifier
{
    bool Verify(string username, string password, AccountRecord account);
    void Generate(AccountRecord account, string password);
}

public enum EmulatorType
{
    Hex,
    Srp6,
    OldTrinity,
    Bnet
}
