using System.ComponentModel.DataAnnotations;

namespace EvdaNix.Api.Application.Dto.Auth;

/// <summary>Refresh request body.</summary>
public sealed class RefreshRequest
{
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
