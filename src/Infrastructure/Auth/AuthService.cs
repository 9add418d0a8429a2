/*
 * Signs accounts in. Login finds the account by name (or battlenet email) and checks the password
 * in the scheme its row implies; registration refuses a taken name or email, makes the linked
 * battlenet_accounts row and the account row. Each yields an HMAC-SHA256 signed access token whose
 * `sub` is the account id, and an opaque refresh token that is its own jti in the token store.
 * Refresh rotates: the old token is revoked and points at its replacement. Logout revokes.
 */
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using EvdaNix.Api.Application.Abstractions.Auth;
using EvdaNix.Api.Application.Abstractions.Persistence;
using EvdaNix.Api.Application.Abstractions.Services;
using EvdaNix.Api.Application.Common;
using EvdaNix.Api.Application.Configuration;
using EvdaNix.Api.Application.Dto.Auth;

namespace EvdaNix.Api.Infrastructure.Auth;

public sealed class AuthService : IAuthService
{
    private readonly IAccountRepository _accounts;
    private readonly IPasswordVerifier _passwords;
    private readonly IRefreshTokenStore _tokens;
    private readonly AuthOptions _options;

    /// <summary>
    /// The options value is read once here, so settings changed later do not reach this instance.
    /// </summary>
    public AuthService(IAccountRepository accounts, IPasswordVerifier passwords, IRefreshTokenStore tokens, IOptions<AuthOptions> options)
    {
        _accounts = accounts;
        _passwords = passwords;
        _tokens = tokens;
        _options = options.Value;
    }

    public async Task<Result<AuthResult>> LoginAsync(LoginRequest request, string? ip, CancellationToken ct = default)
    {
        // The name is trimmed before the lookup, but the password is passed on unchanged.
        var account = await _accounts.FindByUsernameAsync(request.Username.Trim(), ct).ConfigureAwait(false);
        // An unknown name and a wrong password give the same code and message, so the reply does
        // not tell which one failed.
        if (account is null || !_passwords.Verify(account.Username, request.Password, account))
            return Result.Fail<AuthResult>("AUTH_INVALID_CREDENTIALS", "The name or password is wrong.");

        // Last login and IP are written only after the password checks out, and before any token
        // is issued.
        await _accounts.UpdateLastLoginAsync(account.Id, ip, ct).ConfigureAwait(false);
        return Result.Ok(await IssueAsync(account, ct).ConfigureAwait(false));
    }

    public async Task<Result<AuthResult>> RegisterAsync(RegisterRequest request, string? ip, CancellationToken ct = default)
    {
        // Name and email are trimmed once here, and the checks below use these trimmed values.
        var account = new AccountRecord
        {
            Username = request.Username.Trim(),
            Email = request.Email.Trim(),
            Joindate = DateTimeOffset.UtcNow,
            LastIp = ip,
        };
        // Both lookups run before anything is written, so a taken name or email leaves no rows
        // behind. The email goes through the name lookup as well.
        if (await _accounts.FindByUsernameAsync(account.Username, ct).ConfigureAwait(false) is not null
            || await _accounts.FindByUsernameAsync(account.Email, ct).ConfigureAwait(false) is not null)
            return Result.Fail<AuthResult>("AUTH_ACCOUNT_TAKEN", "That name or email is already taken.");

        // Generate fills account.Password in place and must run first, because the next call reads
        // BnetShaPassHash from it.
        _passwords.Generate(account, request.Password);
        // The battlenet row is created before the account row because its id is stored on the
        // account. Under the Bnet scheme that id also becomes the name, e.g. id 42 gives "42#1".
        account.BattlenetAccountId = await _accounts.CreateBattlenetAccountAsync(
            account.Email, account.Password.BnetShaPassHash!, ct).ConfigureAwait(false);
        // A battlenet server names its game accounts "<battlenet id>#<index>".
        if (_options.PasswordScheme == EmulatorType.Bnet) account.Username = $"{account.BattlenetAccountId}#1";
        var id = await _accounts.CreateAsync(account, ct).ConfigureAwait(false);
        // Read back, so the reply carries the columns the database filled (expansion).
        account = await _accounts.FindByIdAsync(id, ct).ConfigureAwait(false) ?? account;
        return Result.Ok(await IssueAsync(account, ct).ConfigureAwait(false));
    }

    /// <summary>
    /// A token passes only if the store knows it, reports it active, and its account still exists.
    /// Each of these failures gives the same code.
    /// </summary>
    public async Task<Result<AuthResult>> RefreshAsync(string refreshToken, string? ip, CancellationToken ct = default)
    {
        var old = await _tokens.GetAsync(refreshToken, ct).ConfigureAwait(false);
        var account = old is not null && await _tokens.IsActiveAsync(refreshToken, ct).ConfigureAwait(false)
            ? await _accounts.FindByIdAsync(old.AccountId, ct).ConfigureAwait(false)
            : null;
        if (account is null)
            return Result.Fail<AuthResult>("AUTH_REFRESH_INVALID", "The refresh token is unknown, expired or revoked.");

        // The new tokens are issued before the old one is revoked, so a failure while issuing
        // leaves the old token usable.
        var issued = await IssueAsync(account, ct).ConfigureAwait(false);
        // old is non-null here, since account is only looked up when old was found. The old entry
        // records the new refresh token, which is also its jti.
        old!.ReplacedByJti = issued.RefreshToken;
        await _tokens.RevokeAsync(refreshToken, ct).ConfigureAwait(false);
        return Result.Ok(issued);
    }

    public async Task<Result<bool>> LogoutAsync(string? refreshToken, CancellationToken ct = default)
    {
        // A missing or empty token still counts as a successful logout.
        if (!string.IsNullOrEmpty(refreshToken)) await _tokens.RevokeAsync(refreshToken, ct).ConfigureAwait(false);
        return Result.Ok(true);
    }

    /// <summary>
    /// Reads the account by id on each call, so the reply reflects the current row.
    /// </summary>
    public async Task<Result<AccountMeDto>> GetCurrentAsync(int accountId, CancellationToken ct = default)
    {
        var account = await _accounts.FindByIdAsync(accountId, ct).ConfigureAwait(false);
        return account is null
            ? Result.Fail<AccountMeDto>("ACCOUNT_NOT_FOUND", "That account does not exist.")
            : Result.Ok(ToMe(account));
    }

    /// <summary>The signing key the bearer handler checks tokens against.</summary>
    public static SymmetricSecurityKey SigningKey(AuthOptions options) => new(Encoding.UTF8.GetBytes(options.SigningKey));

    /// <summary>
    /// The access token carries only the sub claim. The refresh expiry in the reply is the one on
    /// the store's returned record.
    /// </summary>
    private async Task<AuthResult> IssueAsync(AccountRecord account, CancellationToken ct)
    {
        // One timestamp starts both lifetimes; with the defaults, access expires 30 minutes after
        // it and refresh 14 days after it.
        var now = DateTimeOffset.UtcNow;
        var accessExpires = now.AddMinutes(_options.AccessTokenMinutes);
        var access = new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
        {
            Subject = new ClaimsIdentity([
                new Claim(JwtRegisteredClaimNames.Sub, account.Id.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            ]),
            Issuer = _options.Issuer,
            Audience = _options.Audience,
            Expires = accessExpires.UtcDateTime,
            SigningCredentials = new SigningCredentials(SigningKey(_options), SecurityAlgorithms.HmacSha256),
        });

        // 32 random bytes, base64url encoded to 43 characters. This string is both the store key
        // and the refresh token the client gets.
        var jti = Base64UrlEncoder.Encode(RandomNumberGenerator.GetBytes(32));
        var refresh = await _tokens.IssueAsync(account.Id, jti, now.AddDays(_options.RefreshTokenDays), ct).ConfigureAwait(false);
        return new AuthResult
        {
            AccessToken = access,
            RefreshToken = jti,
            AccessTokenExpiresAt = accessExpires,
            RefreshTokenExpiresAt = refresh.ExpiresAt,
            Account = ToMe(account),
        };
    }

    /// <summary>
    /// JoinDate stays null when the row has none, and no password material is copied into the
    /// reply.
    /// </summary>
    private static AccountMeDto ToMe(AccountRecord account) => new()
    {
        Id = account.Id,
        Username = account.Username,
        Email = account.Email,
        Expansion = account.Expansion,
        BattlenetAccountId = account.BattlenetAccountId,
        JoinDate = account.Joindate,
    };
}
