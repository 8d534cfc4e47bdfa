/*
 * Builds a page of words for one facet selection by sending two further MediatR queries, one for
 * the page rows and one for the total number of matches, and joining their results into a pageable
 * collection. The name filter and facet selection id go to both queries, while sorting and paging
 * go only to the row query. The two sends are awaited one after the other, and the handler keeps
 * no state besides the mediator.
 */
#nullable enable
using System.Collections.Immutable;
using MediatR;
using Platform.Products.FacetClassifier.Words.GetPageFromBq;
using Platform.Products.FacetClassifier.Words.GetCountFromBq;
using Core.Contracts;

namespace Platform.Products.FacetClassifier.Words.GetPage;

public record Query : IRequest<PageableReadOnlyCollection<ResultElement>>, IPageableRequest, ISortableRequest<SortType>, IWithFacetSelectionId
{
	public required Guid FacetSelectionId { get; init; }
	public string? NameContains { get; init; }
	public uint Page { get; set; }
	public uint PageCount { get; set; }
	uint IPageableRequest.MinPageCount => 1;
	uint IPageableRequest.MaxPageCount => 1_000;
	uint IPageableRequest.DefaultPageCount => 10;
	public SortType SortBy { get; set; }
	public SortDirectionType SortDirection { get; set; }
}

public sealed class QueryHandler : IRequestHandler<Query, PageableReadOnlyCollection<ResultElement>>
{
	public QueryHandler(IMediator mediator) => _mediator = mediator;
	private readonly IMediator _mediator;

	public async Task<PageableReadOnlyCollection<ResultElement>> Handle(Query request, CancellationToken cancellationToken)
	{
		// When the facet selection id is still the default Guid, no query is sent and an empty
		// collection is returned.
		if (request.FacetSelectionId == default) return PageableReadOnlyCollection<ResultElement>.Empty;

		var (pageNumber, pageCount) = request.As<IPageableRequest>().GetNormalizedValues();

		// The offset is page times page size, so pages are zero-based: page 2 with 10 per page
		// skips 20 rows and takes 10.
		var words = await _mediator.Send(new GetPageFromBq.Query(request.FacetSelectionId, request.NameContains, request.SortBy, request.SortDirection, pageNumber * pageCount, pageCount), cancellationToken);
		// Sort and paging are left out here, so the count covers every match for the filter; it is
		// cast to uint for TotalCount.
		var totalCount = await _mediator.Send(new GetCountFromBq.Query(request.FacetSelectionId, request.NameContains), cancellationToken);

		// Each row's Name fills both of the first two ResultElement fields.
		return new PageableReadOnlyCollection<ResultElement>
			   {
				   Items = words.Select(r => new ResultElement(r.Name, r.Name, r.FacetsCount, r.IsExactFeature)).ToImmutableArray(),
				   TotalCount = (uint)totalCount
			   };
	}
}
