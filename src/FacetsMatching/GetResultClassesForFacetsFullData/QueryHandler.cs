/*
 * Resolves final classes for a set of facets by chaining three mediator requests, each of which
 * consumes the output of the one before it. First it builds the joined markup, passing on the
 * prediction-skip and snapshot flags. Next it sends that markup to the bulk step, and then it
 * sends the bulk step's result to the final-class step. The response returns the markup alongside
 * the final result, so a caller gets both the inputs and the outcome of the class decision from
 * one request.
 */
using System.Collections.Immutable;
using Core.Contracts;
using MediatR;
using Platform.Products.FacetClassifier.Contracts.FacetsMatching.GetJoinedMarkupForFacets;
using Platform.Products.FacetClassifier.Contracts.FacetsMatching.GetResultClassesForFacetsFullData;
using Platform.Products.FacetClassifier.Contracts.FacetsMatching.GetResultingClassIdForFacets;
using Platform.Products.FacetClassifier.Contracts.FacetsMatching.Storage.GetClassIdsByFacetIds;
using Platform.Products.FacetClassifier.ExpertPredictor.Contracts;
using Platform.Products.FacetClassifier.FacetsMatching.GetResultingClassIdForFacets;
using Platform.Products.FacetClassifier.FacetsMatching.GetResultingClassIdForFacets.GetFacetsWithNoParentClassIds;
using Platform.Products.FacetClassifier.FacetsMatching.GetResultingClassIdForFacets.GetFinalClasses;
using Platform.Products.FacetClassifier.Contracts.FacetsMatching;
using Platform.Products.FacetClassifier.ExpertPredictor.Contracts.CutsFeaturesAndClasses.GetForFacets;
using MediatrQuery = Platform.Products.FacetClassifier.Contracts.FacetsMatching.GetResultClassesForFacetsFullData.Query;
using MediatrResponse = Platform.Products.FacetClassifier.Contracts.FacetsMatching.GetResultClassesForFacetsFullData.Response;
using GetJoinedMarkupForFacetsQuery = Platform.Products.FacetClassifier.Contracts.FacetsMatching.GetJoinedMarkupForFacets.Query;
using ProcessBulkResultClassQuery = Platform.Products.FacetClassifier.FacetsMatching.GetResultingClassIdForFacets.GetFacetsWithNoParentClassIds.Query;
using ProcessBulkResultClassResultElement = Platform.Products.FacetClassifier.FacetsMatching.GetResultingClassIdForFacets.GetFacetsWithNoParentClassIds.ResultElement;
using ProcessResultClassQuery = Platform.Products.FacetClassifier.FacetsMatching.GetResultingClassIdForFacets.GetFinalClasses.Query;
using ProcessResultClassResultElement = Platform.Products.FacetClassifier.Contracts.FacetsMatching.GetResultingClassIdForFacets.ResultElement;
using StorageGetClassIdsByFacetIdsQuery = Platform.Products.FacetClassifier.Contracts.FacetsMatching.Storage.GetClassIdsByFacetIds.Query;
using StorageGetClassIdsByFacetIdsResponse = Platform.Products.FacetClassifier.Contracts.FacetsMatching.Storage.GetClassIdsByFacetIds.Response;

namespace Platform.Products.FacetClassifier.FacetsMatching.GetResultClassesForFacetsFullData;

/// <summary>
/// Обработчик запроса на получение markup по facet'ам
/// </summary>
public sealed class QueryHandler : IRequestHandler<MediatrQuery, MediatrResponse>
{
    private readonly IMediator _mediator;

    /// <summary>
    /// Конструктор <see cref="QueryHandler"/>
    /// </summary>
    public QueryHandler(IMediator mediator)
    {
        _mediator = mediator;
    }

    /// <inheritdoc/>
    public async Task<MediatrResponse> Handle(
        MediatrQuery request,
        CancellationToken cancellationToken)
    {
        // Locality, language, facets and both flags are forwarded unchanged, so the markup
        // handler's deduplication, joins and snapshot choice apply here too.
        var jointMarkup = await _mediator.Send(
            new GetJoinedMarkupForFacetsQuery(
                request.LocalityId,
                request.LanguageId,
                request.Facets,
                request.SkipPrediction,
                request.UseSnapshot),
            cancellationToken);

        // This step takes the whole markup collection, so a facet dropped by the markup joins
        // cannot appear in any later result.
        var facetsWithNoParentClasses = await _mediator.Send(
            new ProcessBulkResultClassQuery(jointMarkup),
            cancellationToken);

        // This step must run after the bulk step, because its only input is that step's output.
        var result = await _mediator.Send(
            new ProcessResultClassQuery(facetsWithNoParentClasses),
            cancellationToken);

        // The markup returned here is the same collection that was given to the bulk step, not a
        // copy.
        return new MediatrResponse(jointMarkup, result);
    }
}
