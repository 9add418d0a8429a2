/*
 * Item tooltips: BuildAsync loads a template by entry and returns a Result, Build renders an
 * already-loaded record synchronously, and BuildMissingTemplate covers an entry that has no
 * record.
 */
using EvdaNix.Api.Application.Common;
using EvdaNix.Api.Application.Constants;
using EvdaNix.Api.Application.Dto.Armory;
using EvdaNix.Api.Application.Abstractions.Persistence;

namespace EvdaNix.Api.Application.Abstractions.Services;
public interface ITooltipService
{
    Task<Result<TooltipDto>> BuildAsync(
        ExpansionKind expansion, int itemEntry, int? enchantId = null, IReadOnlyList<int>? socketGemEnchantIds = null,
        CancellationToken ct = default);

    /// <summary>
    /// enchantId is a plain int that defaults to 0 here, while BuildAsync takes a nullable one.
    /// </summary>
    TooltipDto Build(ItemTemplateRecord item, int enchantId = 0, IReadOnlyList<int>? socketGemEnchantIds = null);

    TooltipDto BuildMissingTemplate(ExpansionKind expansion, int itemEntry);
}
