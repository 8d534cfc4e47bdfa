/*
 * Builds one markup entry per facet by combining the class ids held in storage with the expert
 * predictor's cuts, features, words, coverage and predicted classes. Facets are deduplicated by id
 * and sent to storage; the result is inner-joined with the facets, and that joined set is then
 * inner-joined with the predictor output on the facet id. A facet reaches the output only if it
 * has a storage entry and a predictor entry. The predictor output comes from the snapshot query or
 * the live query, depending on the request, unless prediction is skipped. Every call goes through
 * the injected mediator, and the handler keeps no state between requests.
 */
using System.Collections.Immutable;
using Core.Contracts;
using MediatR;
using Platform.Products.FacetClassifier.Contracts.FacetsMatching.GetJoinedMarkupForFacets;
using Platform.Products.FacetClassifier.Contracts.FacetsMatching.GetResultingClassIdForFacets;
using Platform.Products.FacetClassifier.Contracts.FacetsMatching.Storage.GetClassIdsByFacetIds;
using Platform.Products.FacetClassifier.ExpertPredictor.Contracts;
using Platform.Products.FacetClassifier.FacetsMatching.GetResultingClassIdForFacets;
using Platform.Products.FacetClassifier.FacetsMatching.GetResultingClassIdForFacets.GetFacetsWithNoParentClassIds;
using Platform.Products.FacetClassifier.FacetsMatching.GetResultingClassIdForFacets.GetFinalClasses;
using Platform.Products.FacetClassifier.Contracts.FacetsMatching;
using Platform.Products.ExpertPredictorSnapshot.Contracts.CutsFeaturesAndClasses.GetForFacets;
using ExpertPredictorGetForFacetsQuery = Platform.Products.FacetClassifier.ExpertPredictor.Contracts.CutsFeaturesAndClasses.GetForFacets.Query;
using MediatrQuery = Platform.Products.FacetClassifier.Contracts.FacetsMatching.GetJoinedMarkupForFacets.Query;
using ProcessBulkResultClassQuery = Platform.Products.FacetClassifier.FacetsMatching.GetResultingClassIdForFacets.GetFacetsWithNoParentClassIds.Query;
using ProcessBulkResultClassResultElement = Platform.Products.FacetClassifier.FacetsMatching.GetResultingClassIdForFacets.GetFacetsWithNoParentClassIds.ResultElement;
using ProcessResultClassQuery = Platform.Products.FacetClassifier.FacetsMatching.GetResultingClassIdForFacets.GetFinalClasses.Query;
using ProcessResultClassResultElement = Platform.Products.FacetClassifier.Contracts.FacetsMatching.GetResultingClassIdForFacets.ResultElement;
using StorageGetClassIdsByFacetIdsQuery = Platform.Products.FacetClassifier.Contracts.FacetsMatching.Storage.GetClassIdsByFacetIds.Query;
using StorageGetClassIdsByFacetIdsResponse = Platform.Products.FacetClassifier.Contracts.FacetsMatching.Storage.GetClassIdsByFacetIds.Response;

namespace Platform.Products.FacetClassifier.FacetsMatching.GetJoinedMarkupForFacets;

/// <summary>
/// Обработчик запроса на получение markup по facet'ам
/// </summary>
public sealed class QueryHandler : IRequestHandler<MediatrQuery, IReadOnlyCollection<FacetMarkup>>
{
    /// <summary>
    /// Dispatches both the storage query and whichever predictor query is chosen.
    /// </summary>
    private readonly IMediator _mediator;

    /// <summary>
    /// Конструктор <see cref="QueryHandler"/>
    /// </summary>
    public QueryHandler(IMediator mediator)
    {
        _mediator = mediator;
    }

    /// <inheritdoc/>
    public async Task<IReadOnlyCollection<FacetMarkup>> Handle(
        MediatrQuery request,
        CancellationToken cancellationToken)
    {
        // DistinctBy keeps the first facet seen for each id, so a later duplicate with a different
        // name or GTIN is dropped before storage and the predictor see it.
        var facets = request.Facets
            .DistinctBy(facet => facet.Id)
            .ToImmutableArray();

        var facetIds = facets
            .Select(facet => facet.Id)
            .ToImmutableArray();

        // Storage is queried only with the deduplicated ids, and each returned entry carries the
        // facet id used in the join below.
        var classInfos = await _mediator.Send(
            new StorageGetClassIdsByFacetIdsQuery(facetIds),
            cancellationToken);

        // This is an inner join, so a facet with no storage entry gets no markup at all, and
        // several storage entries for one id would give one row for each. The query is deferred
        // and runs when the final join enumerates it.
        var facetsWithExpertlyAndAutomaticallyPredictedClasses =
            from facet in facets
            join classInfo in classInfos on facet.Id equals classInfo.FacetId
            select (facet.Id, classInfo.ExpertlyAssignedClassId, classInfo.AutomaticallyPredictedClassId);

        // When SkipPrediction is set, the predictor is not called and each facet gets an empty
        // markup, so the join below keeps every facet with its stored classes.
        var expertlyPredictedClasses = request.SkipPrediction
            ? facets.Select(f => new FacetWithCutsFeaturesCoverageAndClasses(f.Id, ImmutableDictionary<string, FacetWithCutsFeaturesCoverageAndClasses.CutInfo>.Empty, ImmutableArray<string>.Empty, 0, null, null, null)).ToImmutableArray()
            : await GetExpertPredictorClasses(
                request.LocalityId,
                request.LanguageId,
                facets
                    .Select(f => new ExpertPredictor.Contracts.IdNameGtin(f.Id, f.Name, f.Gtin))
                    .ToImmutableArray(),
                request.UseSnapshot,
                cancellationToken);

        // Coverage becomes a whole percent through Math.Round, which by default rounds a midpoint
        // to the even neighbour: a ratio of 0.875 gives 87.5 and then 88, while 0.625 gives 62.5
        // and then 62. A facet whose markup comes from the skipped-prediction path has coverage 0,
        // so it gets 0 percent, no predicted classes and no search info. The automatic class is
        // always given a confidence of Decimal.Zero. Cut positions come from the Cuts dictionary
        // entries, and the feature list flattens the features of every cut into one array.
        return
            (from facet in facetsWithExpertlyAndAutomaticallyPredictedClasses
            join expertlyPredicted in expertlyPredictedClasses on facet.Id equals expertlyPredicted.Id
            select new FacetMarkup(
                facet.Id,
                (uint) Math.Round(expertlyPredicted.CutsCoverageRatio * 100, 0),
                new FacetMarkup.ClassesInfo(
                    facet.ExpertlyAssignedClassId.HasValue 
                        ? new IdDto
                        {
                            Id = facet.ExpertlyAssignedClassId.Value 
                        }
                        : null,
                    new FacetMarkup.ExpertlyPredictedClassInfo(
                        expertlyPredicted.FirstClassId.HasValue 
                            ? new IdDto
                            {
                                Id = expertlyPredicted.FirstClassId.Value 
                            } 
                            : null,
                        expertlyPredicted.SecondClassId.HasValue
                            ? new IdDto
                            {
                                Id = expertlyPredicted.SecondClassId.Value
                            }
                            : null,
                        expertlyPredicted.SearchInfo is null 
                            ? null
                            : new ClassesSearchInfo(
                                new GtinInfo(
                                    expertlyPredicted.SearchInfo.GtinInfo.Gtin,
                                    expertlyPredicted.SearchInfo.GtinInfo.GtinStatus,
                                    expertlyPredicted.SearchInfo.GtinInfo.ErrorMessage),
                                new ClassSearchInfo(
                                    expertlyPredicted.SearchInfo.FirstClass.ClassId, 
                                    expertlyPredicted.SearchInfo.FirstClass.SatisfactionType),
                                new ClassSearchInfo(
                                    expertlyPredicted.SearchInfo.SecondClass.ClassId, 
                                    expertlyPredicted.SearchInfo.SecondClass.SatisfactionType))),
                    facet.AutomaticallyPredictedClassId.HasValue 
                        ? new FacetMarkup.AutomaticClassInfo(
                            facet.AutomaticallyPredictedClassId.Value, 
                            Decimal.Zero) 
                        : null),
                expertlyPredicted.Cuts
                    .Select(cut => new Contracts.Facets.CutWithPosition(cut.Key, cut.Value.Position))
                    .ToImmutableArray(),
                expertlyPredicted.Cuts.Values
                    .SelectMany(cut => cut.Features)
                    .ToImmutableArray(),
                expertlyPredicted.Words))
            .ToImmutableArray();
    }
    
    /// <summary>
    /// Sends the same locality, language and id, name, GTIN triples to one of two predictor sources
    /// and returns that source's per-facet result unchanged.
    /// </summary>
    private async Task<IReadOnlyCollection<FacetWithCutsFeaturesCoverageAndClasses>> GetExpertPredictorClasses(
        string localityId,
        string languageId,
        IReadOnlyCollection<ExpertPredictor.Contracts.IdNameGtin> facets,
        bool useSnapshot,
        CancellationToken cancellationToken)
    {
        // With the snapshot flag set, the snapshot service answers in place of the live expert
        // predictor, and the live predictor is not called.
        if (useSnapshot)
        {
            return await _mediator.Send(
                new Platform.Products.ExpertPredictorSnapshot.Contracts.CutsFeaturesAndClasses.GetForFacets.Query(
                    localityId,
                    languageId,
                    facets),
                cancellationToken);
        }

        // This is the default path, reached whenever the snapshot flag is false.
        return await _mediator.Send(
            new ExpertPredictorGetForFacetsQuery(
                localityId,
                languageId,
                facets),
            cancellationToken);
    }
}
