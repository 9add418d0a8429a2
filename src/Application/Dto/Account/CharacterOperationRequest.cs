/*
 * Settable request shapes for character and guild commands, plus one result type for all of them.
 * Every character command inherits AccountId, CharacterGuid and Expansion from the abstract base.
 * Empty subclasses add no data; only their type tells which command is wanted.
 */
using EvdaNix.Api.Application.Constants;

namespace EvdaNix.Api.Application.Dto.Account;

/// <summary>
/// Base shape shared by the character self-service commands; each targets a character by guid.
/// </summary>
public abstract class CharacterOperationRequest
{
    public int AccountId { get; set; }
    /// <summary>Target character guid.</summary>
    public ulong CharacterGuid { get; set; }
    /// <summary>
    /// Expansion is ExpansionKind.CATA unless the caller sets another value.
    /// </summary>
    public ExpansionKind Expansion { get; set; } = ExpansionKind.CATA;
}

public sealed class CharacterRenameRequest : CharacterOperationRequest
{
    public string NewName { get; set; } = string.Empty;
}

public sealed class RaceChangeRequest : CharacterOperationRequest { }

public sealed class FactionChangeRequest : CharacterOperationRequest { }

public sealed class CharacterUnstuckRequest : CharacterOperationRequest { }

public sealed class CharacterCustomizeRequest : CharacterOperationRequest { }

public sealed class ProfessionGrantRequest : CharacterOperationRequest
{
    public int SkillId { get; set; }
    public int LearnSpellId { get; set; }
    public int SkillRank { get; set; }
    public string ProfessionName { get; set; } = string.Empty;
}

public sealed class CharacterBoostRequest : CharacterOperationRequest
{
    public int TargetLevel { get; set; }
}

/// <summary>
/// Guild rename does not derive from the base. It repeats AccountId and the CATA default itself and
/// targets a guild by id instead of a character guid.
/// </summary>
public sealed class GuildRenameRequest
{
    public int AccountId { get; set; }
    public int GuildId { get; set; }
    public ExpansionKind Expansion { get; set; } = ExpansionKind.CATA;
    public string NewName { get; set; } = string.Empty;
}

/// <summary>Structured result for every state-changing command.</summary>
public sealed class AccountOperationResultDto
{
    public bool Success { get; init; }
    public string Operation { get; init; } = string.Empty;
    public string? Message { get; init; }
    public ExpansionKind Expansion { get; init; }
    public ulong AffectedEntityId { get; init; }
    public string AffectedEntityName { get; init; } = string.Empty;
    /// <summary>True when the change applies at the next login rather than now.</summary>
    public bool AppliesAtNextLogin { get; init; }
    /// <summary>
    /// Each new result stamps the current UTC time and a fresh random correlation id when it is
    /// constructed, unless the initializer supplies its own values.
    /// </summary>
    public DateTimeOffset ExecutedAt { get; init; } = DateTimeOffset.UtcNow;
    public Guid CorrelationId { get; init; } = Guid.NewGuid();
}
