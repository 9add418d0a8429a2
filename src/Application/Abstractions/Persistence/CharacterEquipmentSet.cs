/*
 * Init-only data for one saved equipment set: only SetGuid and SetIndex must be set, and the other
 * members default to empty, zero, null or no items.
 */
namespace EvdaNix.Api.Application.Abstractions.Persistence;

using System;
using System.Collections.Generic;

public sealed class CharacterEquipmentSet
{
    public required ulong SetGuid { get; init; }

    public required int SetIndex { get; init; }

    public string Name { get; init; } = string.Empty;

    public string IconName { get; init; } = string.Empty;

    public long IgnoreMask { get; init; }

    public int? AssignedSpecIndex { get; init; }

    public IReadOnlyList<ulong> Items { get; init; } = Array.Empty<ulong>();
}
