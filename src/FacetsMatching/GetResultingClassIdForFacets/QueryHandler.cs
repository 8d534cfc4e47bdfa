/*
 * Resolves a resulting class for each facet by sending three mediator requests in order: joined
 * markup for the facets, then facets with no parent class ids, then final classes. Each step's
 * output is the only input to the next. The cancellation token is passed to every send.
 */
using MediatR;

using Platform.Products.FacetClassifier.Contracts.FacetsMatching.GetResultingClassIdForFacets;

namespace Platform.Products.FacetClassifier.FacetsMatching.GetResultingClassIdForFacets;

public sealed class QueryHandler : IRequestHandler<Query, IReadOnlyCollection<ResultElement>>
{
	private readonly IMediator _mediator;

	public QueryHandler(IMediator mediator)
	{
		_mediator = mediator;
	}

	public async Task<IReadOnlyCollection<ResultElement>> Handle(
		Query request,
		CancellationToken cancellationToken)
	{
		// The fifth argument is always false here; the other four come from the incoming request.
		var facetsWithMarkup = await _mediator.Send(new Contracts.FacetsMatching.GetJoinedMarkupForFacets.Query(
			request.LocalityId,
			request.LanguageId,
			request.Facets,
			request.SkipPrediction,
			false)
		, cancellationToken);

		var facetsWithClasses = await _mediator.Send(new GetFacetsWithNoParentClassIds.Query(
			facetsWithMarkup)
		, cancellationToken);

		return await _mediator.Send(new GetFinalClasses.Query(
			facetsWithClasses)
		, cancellationToken);
	}
}
