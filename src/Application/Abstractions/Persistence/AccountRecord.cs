/*
 * One row of the auth database's `account` table, with the linked battlenet_accounts row's email
 * and hash carried in its password material.
 */
using EvdaNix.Api.Infrastructure.Auth;

namespace EvdaNix.Api.Application.Abstractions.Persistence;

public sealed class AccountRecord
{
    public int Id { get; set; }
    public string Username { get; set; } = string.Empty;
    /// <summary>The battlenet account's email when linked, else the account's own.</summary>
    public string Email { get; set; } = string.Empty;
    public int Expansion { get; set; }
    public DateTimeOffset? Joindate { get; set; }
    public string? LastIp { get; set; }
    public int? BattlenetAccountId { get; set; }
    public PasswordMaterial Password { get; set; } = new();
}
