/*
 * Carries the bodies for login, registration and token refresh, and the reply they produce. That
 * reply pairs an access token and a refresh token, each with its own expiry, with the signed-in
 * account. The [Required] and [MaxLength] attributes are checked by DataAnnotations validation,
 * not by these classes themselves.
 */
using System.ComponentModel.DataAnnotations;

namespace EvdaNix.Api.Application.Dto.Auth;

/// <summary>Refresh request body.</summary>
public sealed class RefreshRequest
{
    /// <summary>
    /// By default [Required] rejects an empty string, so the empty default still fails validation
    /// when the field is left out.
    /// </summary>
    [Required]
    public string RefreshToken { get; set; } = string.Empty;
}

/// <summary>Auth response with access and refresh tokens.</summary>
public sealed class AuthResult
{
    public required string AccessToken { get; init; }
    public required string RefreshToken { get; init; }
    public required DateTimeOffset AccessTokenExpiresAt { get; init; }
    public required DateTimeOffset RefreshTokenExpiresAt { get; init; }
    public required AccountMeDto Account { get; init; }
}

/// <summary>Login body: the account name, or the email of a battlenet account.</summary>
public sealed class LoginRequest
{
    [Required]
    public string Username { get; set; } = string.Empty;
    [Required]
    public string Password { get; set; } = string.Empty;
}

/// <summary>Registration body.</summary>
public sealed class RegisterRequest
{
    [Required]
    [MaxLength(32)] // account.username
    public string Username { get; set; } = string.Empty;
    [Required]
    public string Email { get; set; } = string.Empty;
    [Required]
    public string Password { get; set; } = string.Empty;
}

/// <summary>The signed-in account.</summary>
public sealed class AccountMeDto
{
    public int Id { get; init; }
    public string Username { get; init; } = string.Empty;
    public string Email { get; init; } = string.Empty;
    public int Expansion { get; init; }
    /// <summary>
    /// Null when the account has no linked battlenet account.
    /// </summary>
    public int? BattlenetAccountId { get; init; }
    public DateTimeOffset? JoinDate { get; init; }
}
