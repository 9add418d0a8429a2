/*
 * The account password schemes, written from their published definitions:
 * - Hex: sha_pass_hash = uppercase hex of SHA1(UPPER(user) ":" UPPER(pass)).
 * - Srp6: binary salt (32 random bytes) and verifier = g^x mod N, 32 bytes little-endian, where
 *   x = SHA1(salt || SHA1(UPPER(user) ":" UPPER(pass))) read little-endian.
 * - OldTrinity: the same verifier, kept as hex strings of the numbers s (salt) and v.
 * - Bnet: battlenet_accounts.sha_pass_hash = uppercase hex, bytes reversed, of
 *   SHA256(hex(SHA256(UPPER(email))) ":" UPPER(pass)).
 * Verify tries the scheme the settings name when the row carries its columns, else the first
 * scheme whose columns the row carries.
 */
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Options;
using EvdaNix.Api.Application.Abstractions.Persistence;
using EvdaNix.Api.Application.Configuration;

namespace EvdaNix.Api.Infrastructure.Auth;

public sealed class PasswordVerifier : IPasswordVerifier
{
    private static readonly BigInteger N = BigInteger.Parse(
        "0894B645E89E1535BBDAD5B8B290650530801B18EBFBF5E8FAB3C82872A3E9BB7", System.Globalization.NumberStyles.HexNumber);
    private static readonly BigInteger G = 7;

    private readonly EmulatorType _scheme;

    public PasswordVerifier(IOptions<AuthOptions> options) => _scheme = options.Value.PasswordScheme;

    public bool Verify(string username, string password, AccountRecord account)
    {
        var m = account.Password;
        var scheme = Has(_scheme, m) ? _scheme : Enum.GetValues<EmulatorType>().FirstOrDefault(t => Has(t, m));
        return scheme switch
        {
            EmulatorType.Srp6 => Srp6(username, password, m.Salt!) == new BigInteger(m.Verifier, isUnsigned: true),
            EmulatorType.OldTrinity => Srp6(username, password, FromHex(m.S!).Reverse().ToArray())
                                       == BigInteger.Parse("0" + m.V, System.Globalization.NumberStyles.HexNumber),
            EmulatorType.Bnet => string.Equals(Bnet(account.Email, password), m.BnetShaPassHash, StringComparison.OrdinalIgnoreCase),
            _ => string.Equals(Hex(username, password), m.ShaPassHash, StringComparison.OrdinalIgnoreCase),
        };
    }

    /// <summary>
    /// Fills the settings' scheme, plus the hash of the battlenet_accounts row every new account
    /// is linked to.
    /// </summary>
    public void Generate(AccountRecord account, string password)
    {
        var m = account.Password;
        m.BnetShaPassHash = Bnet(account.Email, password);
        var salt = RandomNumberGenerator.GetBytes(32);
        switch (_scheme)
        {
            case EmulatorType.Srp6:
                m.Salt = salt;
                m.Verifier = Bytes32(Srp6(account.Username, password, salt));
                break;
            case EmulatorType.OldTrinity:
                m.S = Convert.ToHexString(salt.Reverse().ToArray());
                m.V = Convert.ToHexString(Bytes32(Srp6(account.Username, password, salt)).Reverse().ToArray());
                break;
            case EmulatorType.Hex:
                m.ShaPassHash = Hex(account.Username, password);
                break;
        }
    }

    private static bool Has(EmulatorType scheme, PasswordMaterial m) => scheme switch
    {
        EmulatorType.Srp6 => m.Salt is { Length: > 0 } && m.Verifier is { Length: > 0 },
        EmulatorType.OldTrinity => !string.IsNullOrEmpty(m.S) && !string.IsNullOrEmpty(m.V),
        EmulatorType.Bnet => !string.IsNullOrEmpty(m.BnetShaPassHash),
        _ => !string.IsNullOrEmpty(m.ShaPassHash),
    };

    private static byte[] Credentials(string username, string password) =>
        SHA1.HashData(Encoding.UTF8.GetBytes($"{username.ToUpperInvariant()}:{password.ToUpperInvariant()}"));

    private static string Hex(string username, string password) => Convert.ToHexString(Credentials(username, password));

    private static BigInteger Srp6(string username, string password, byte[] salt)
    {
        var x = new BigInteger(SHA1.HashData([.. salt, .. Credentials(username, password)]), isUnsigned: true);
        return BigInteger.ModPow(G, x, N);
    }

    private static string Bnet(string email, string password)
    {
        var inner = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(email.ToUpperInvariant())));
        var outer = SHA256.HashData(Encoding.UTF8.GetBytes($"{inner}:{password.ToUpperInvariant()}"));
        return Convert.ToHexString(outer.Reverse().ToArray());
    }

    /// <summary>The number as 32 bytes, little-endian.</summary>
    private static byte[] Bytes32(BigInteger value)
    {
        var bytes = new byte[32];
        value.TryWriteBytes(bytes, out _, isUnsigned: true);
        return bytes;
    }

    private static byte[] FromHex(string hex) => Convert.FromHexString(hex.Length % 2 == 0 ? hex : "0" + hex);
}
