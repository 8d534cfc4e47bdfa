/*
 * Answers a legacy tag page request by sending two queries through the mediator, one for the rows
 * of the normalized page and one for the total number of matches. It merges the two into a
 * pageable collection. Both queries share the facet selection and name filter.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Core.Contracts;
using MediatR;
using Platform.Products.FacetClassifier.LegacyTags.GetPageFromBq;

namespace Platform.Products.FacetClassifier.LegacyTags.GetPage;

public sealed class QueryHandler : IRequestHandler<Query, PageableReadOnlyCollection<ResultElement>>
{
    private readonly IMediator _mediator;

    public QueryHandler(IMediator mediator) =>
        _mediator = mediator;

    public async Task<PageableReadOnlyCollection<ResultElement>> Handle(Query request,
        CancellationToken cancellationToken)
    {
        // If no facet selection is set, the handler returns the empty result and sends no queries.
        if (request.FacetSelectionId == default)
        {
            return PageableReadOnlyCollection<ResultElement>.Empty;
        }

        var (normalizedPage, normalizedPageCount) = request.As<IPageableRequest>().GetNormalizedValues();

        // The skip is the normalized page times the page size; for example, page 3 with size 25
        // skips 75 rows and takes 25.
        IReadOnlyCollection<GetPageFromBq.ResultElement> tags = await _mediator.Send(
            new GetPageFromBq.Query(request.FacetSelectionId,
                request.NameContains,
                request.SortBy,
                request.SortDirection,
                normalizedPage * normalizedPageCount, normalizedPageCount), cancellationToken);

        long count = await _mediator.Send(new GetCountFromBq.Query(request.FacetSelectionId, request.NameContains),
            cancellationToken);

        // The long count becomes TotalCount through a uint cast, and the tag rows are copied into
        // an immutable array.
        return new PageableReadOnlyCollection<ResultElement>
        {
            TotalCount = (uint) count,
            Items = tags.Select(r => new ResultElement(r.Id, r.Name, r.FacetsCount)).ToImmutableArray()
        };
    }
}
