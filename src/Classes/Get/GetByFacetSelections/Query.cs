/*
 * Describes a request for one page of classes matched by a facet selection, sorted by expert or
 * automatic facet count; defaults are page 0, expert count.
 */
using Core.Contracts;
using MediatR;
using System.Diagnostics.CodeAnalysis;

namespace Platform.Products.FacetClassifier.Classes.Get.GetByFacetSelections;

[SuppressMessage("ReSharper", "InconsistentNaming")]
public record Query : IRequest<PageableReadOnlyCollection<ResultElement>>, IPageableRequest, ISortableRequest<SortType>
{
    public Guid FacetSelectionId { get; init; }

    public uint Page { get; set; } = 0;

    public uint PageCount { get; set; }

    /// <summary>
    /// Explicit implementations, reachable only through IPageableRequest.
    /// </summary>
    uint IPageableRequest.MinPageCount => 1;

    uint IPageableRequest.MaxPageCount => 1000;

    uint IPageableRequest.DefaultPageCount => 10;

    public SortType SortBy { get; set; } = SortType.FacetsExpertCountFromCurrentSelection;

    public SortDirectionType SortDirection { get; set; }
}
