namespace EvdaNix.Api.Application.Abstractions.Auth;

/// <summary>
/// Hashes / verifies account passwords.
/// </summary>
public interface IPasswordHasher
{
    /// <summary>
    /// Produce a (hash, salt) pair for a new account password using the currently active
    /// algorithm implementation.
    /// </summary>
    EvdaNix.Api.Infrastructure.Auth.PasswordMaterial Hash(string username, string password);

    /// <summary>
    /// Verify a plaintext credential pair against the stored hash.
    /// </summary>
    bool Verify(string username, string password, EvdaNix.Api.Infrastructure.Auth.PasswordMaterial stored);
}
