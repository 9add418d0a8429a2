/*
 * Declares an immutable record that pairs a guild, tied to an expansion, with its leader's
 * character guid and the leader's account id.
 */
using EvdaNix.Api.Application.Constants;

namespace EvdaNix.Api.Application.Abstractions.Services;

public sealed record GuildOwnership(
    ExpansionKind Expansion,
    int GuildId,
    string Name,
    ulong LeaderGuid,
    int LeaderAccountId);
