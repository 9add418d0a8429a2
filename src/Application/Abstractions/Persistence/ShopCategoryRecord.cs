/*
 * Immutable record for one shop category, holding its parent id, sort position, faction, text and
 * product count.
 */
namespace EvdaNix.Api.Application.Abstractions.Persistence;

public sealed record ShopCategoryRecord(int Id, int ParentId, int Sort, int Faction, string Name, string Description, int ProductCount);
