/*
 * Serves a slow, paged feature listing for one facet selection by sending two further MediatR
 * queries: one fetches the requested rows and the other the total matching count. The row query
 * gets the selection, name filter, sort settings, offset and size; the count query gets only the
 * selection and name filter. Each returned row is mapped to a ResultElement. An unset selection id
 * returns an empty collection before either query is sent.
 */
using System.Collections.Immutable;
using Core.Contracts;
using MediatR;
using Platform.Products.FacetClassifier.Features.Slow.GetCountFromBq;
using Platform.Products.FacetClassifier.Features.Slow.GetPageFromBq;

namespace Platform.Products.FacetClassifier.Features.Slow.GetPage;
/// <summary>
///     Query handler
/// </summary>
public sealed class QueryHandler : IRequestHandler<Query, PageableReadOnlyCollection<ResultElement>>
{
    private readonly IMediator _mediator;

    /// <summary>
    ///     Constructor
    /// </summary>
    public QueryHandler(IMediator mediator) => _mediator = mediator;

    /// <summary>
    ///     Handle
    /// </summary>
    public async Task<PageableReadOnlyCollection<ResultElement>> Handle(Query request,
        CancellationToken cancellationToken)
    {
        // A default (unset) FacetSelectionId means there is nothing to list, so neither query
        // runs.
        if (request.FacetSelectionId == default)
        {
            return PageableReadOnlyCollection<ResultElement>.Empty;
        }

        var (page, pageCount) = request.As<IPageableRequest>()
            .GetNormalizedValues();

        // The page is an index, so page 2 with pageCount 5 starts at row 10.
        var features = await _mediator.Send(new GetPageFromBq.Query
        (
            request.FacetSelectionId,
            request.NameContains,
            request.SortBy,
            request.SortDirection,
            page * pageCount,
            pageCount
        ), cancellationToken);

        // Awaited only after the page query has finished; the count is cast to uint for
        // TotalCount.
        var count = await _mediator.Send(new GetCountFromBq.Query
        (
            request.FacetSelectionId,
            request.NameContains
        ), cancellationToken);

        // Name fills both the first and second ResultElement arguments, followed by the facet
        // count and the exact-word flag.
        return new PageableReadOnlyCollection<ResultElement>
        {
            TotalCount = (uint)count,
            Items = features.Select(r => new ResultElement
                    (r.Name,
                        r.Name,
                        r.FacetsCount,
                        r.IsExactWord))
                .ToImmutableArray()
        };
    }
}
