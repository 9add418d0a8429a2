/*
 * The password columns of an account, one set per scheme: account.sha_pass_hash (Hex), the binary
 * account.salt/verifier (Srp6), the hex-string account.s/v (OldTrinity), and the linked
 * battlenet_accounts.sha_pass_hash (Bnet). Unused ones stay null.
 */
namespace EvdaNix.Api.Infrastructure.Auth;

public sealed class PasswordMaterial
{
    public string? ShaPassHash { get; set; }
    public byte[]? Salt { get; set; }
    public byte[]? Verifier { get; set; }
    public string? S { get; set; }
    public string? V { get; set; }
    public string? BnetShaPassHash { get; set; }
}
