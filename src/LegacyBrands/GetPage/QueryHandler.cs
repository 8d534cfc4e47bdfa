/*
 * Answers a legacy brand page request with two mediator calls: one fetches the rows of the
 * requested page and the other counts every match. Both use the same facet selection and name
 * filter, so the total matches the rows being paged. The results are combined into one pageable
 * collection.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Core.Contracts;
using MediatR;
using Platform.Products.FacetClassifier.LegacyBrands.GetPageFromBq;

namespace Platform.Products.FacetClassifier.LegacyBrands.GetPage;

public sealed class QueryHandler : IRequestHandler<Query, PageableReadOnlyCollection<ResultElement>>
{
    private readonly IMediator _mediator;

    public QueryHandler(IMediator mediator) =>
        _mediator = mediator;

    public async Task<PageableReadOnlyCollection<ResultElement>> Handle(Query request,
        CancellationToken cancellationToken)
    {
        // An empty Guid means no facet selection was given, so the handler returns the empty
        // collection without sending either request.
        if (request.FacetSelectionId == default)
        {
            return PageableReadOnlyCollection<ResultElement>.Empty;
        }

        var (normalizedPage, normalizedPageCount) = request.As<IPageableRequest>().GetNormalizedValues();

        // The row offset is page times page size, so page 0 starts at row 0 and page 2 with size
        // 10 skips 20 rows.
        IReadOnlyCollection<GetPageFromBq.ResultElement> brands = await _mediator.Send(
            new GetPageFromBq.Query(request.FacetSelectionId,
                request.NameContains,
                request.SortBy,
                request.SortDirection,
                normalizedPage * normalizedPageCount, normalizedPageCount), cancellationToken);

        long count = await _mediator.Send(new GetCountFromBq.Query(request.FacetSelectionId, request.NameContains),
            cancellationToken);

        // The count is narrowed to uint, and each row is mapped to this feature's result type.
        return new PageableReadOnlyCollection<ResultElement>
        {
            TotalCount = (uint) count,
            Items = brands.Select(r => new ResultElement(r.Id, r.Name, r.FacetsCount)).ToImmutableArray()
        };
    }
}
