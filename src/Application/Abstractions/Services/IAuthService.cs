/*
 * Session contract: login, registration and refresh each yield an AuthResult and take the caller's
 * IP, which may be null. Logout's refresh token is optional. GetCurrentAsync reads by account id.
 */
using EvdaNix.Api.Application.Common;
using EvdaNix.Api.Application.Dto.Auth;

namespace EvdaNix.Api.Application.Abstractions.Services;

public interface IAuthService
{
    Task<Result<AuthResult>> LoginAsync(LoginRequest request, string? ip, CancellationToken ct = default);
    Task<Result<AuthResult>> RegisterAsync(RegisterRequest request, string? ip, CancellationToken ct = default);
    Task<Result<AuthResult>> RefreshAsync(string refreshToken, string? ip, CancellationToken ct = default);
    Task<Result<bool>> LogoutAsync(string? refreshToken, CancellationToken ct = default);
    Task<Result<AccountMeDto>> GetCurrentAsync(int accountId, CancellationToken ct = default);
}
