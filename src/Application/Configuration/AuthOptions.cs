/*
 * The Auth settings section: the password scheme new accounts get (and the one tried first when an
 * account row carries several), and the signing key, issuer, audience and lifetimes of the tokens.
 */
using EvdaNix.Api.Infrastructure.Auth;

namespace EvdaNix.Api.Application.Configuration;

public sealed class AuthOptions
{
    public const string SectionName = "Auth";

    public EmulatorType PasswordScheme { get; set; }
    public string SigningKey { get; set; } = string.Empty;
    public string Issuer { get; set; } = "evdanix";
    public string Audience { get; set; } = "evdanix";
    public int AccessTokenMinutes { get; set; } = 30;
    public int RefreshTokenDays { get; set; } = 14;
}
