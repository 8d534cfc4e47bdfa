/*
 * Carries a legacy brand page request: the facet selection, an optional name filter, the page
 * position and size, and the sort field and direction.
 */
using System;
using Core.Contracts;
using MediatR;

namespace Platform.Products.FacetClassifier.LegacyBrands.GetPage;

public record Query : IRequest<PageableReadOnlyCollection<ResultElement>>, IPageableRequest,
    ISortableRequest<SortType>,
    IWithFacetSelectionId
{
    public Guid FacetSelectionId { get; init; }

    public string NameContains { get; init; }

    public uint Page { get; set; }

    public uint PageCount { get; set; }

    /// <summary>
    /// These limits are reachable only through IPageableRequest, which keeps the page size between
    /// 1 and 1000 and defaults it to 10.
    /// </summary>
    uint IPageableRequest.MinPageCount => 1;

    uint IPageableRequest.MaxPageCount => 1000;

    uint IPageableRequest.DefaultPageCount => 10;

    public SortType SortBy { get; set; }

    public SortDirectionType SortDirection { get; set; }
}
