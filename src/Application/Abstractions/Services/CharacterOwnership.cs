/*
 * Records a character's expansion, guid, name, owning account id, race, class, level and online
 * state.
 */
using EvdaNix.Api.Application.Constants;

namespace EvdaNix.Api.Application.Abstractions.Services;

public sealed record CharacterOwnership(
    ExpansionKind Expansion,
    ulong Guid,
    string Name,
    int AccountId,
    int RaceId,
    int ClassId,
    int Level,
    bool Online);
