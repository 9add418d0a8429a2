/*
 * Normalises paging input: page 0 becomes 1, size 500 becomes 200, and page 3 of size 25 gives
 * offset 50.
 */
namespace EvdaNix.Api.Application.Common;

public sealed class PageRequest
{
    public int Page { get; init; } = 1;
    public int PageSize { get; init; } = 25;
    public int NormalizedPage => Math.Max(1, Page);
    public int NormalizedPageSize => Math.Clamp(PageSize, 1, 200);
    public int Offset => (NormalizedPage - 1) * NormalizedPageSize;
}
