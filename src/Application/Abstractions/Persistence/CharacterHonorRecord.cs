/*
 * Immutable record holding a current honor amount, honor level and prestige level.
 */
namespace EvdaNix.Api.Application.Abstractions.Persistence;





public sealed record CharacterHonorRecord(
    long CurrentHonorAtLevel,
    int HonorLevel,
    int PrestigeLevel);
