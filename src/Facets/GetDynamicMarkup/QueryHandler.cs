/*
 * Builds per-facet markup results for a locality and language, replacing class ids with class
 * names. First it sends a joined-markup query for the requested facets. Then it gathers every
 * class id that the markup refers to into a single id-to-name lookup request. Last, it joins the
 * requested facets with the markup by id to assemble the result elements.
 */
using Core.Contracts;
using MediatR;
using Platform.Products.FacetClassifier.Contracts.Classes.Get;
using Platform.Products.FacetClassifier.Contracts.Facets;
using static Platform.Products.FacetClassifier.Contracts.Facets.Facet;
using Platform.Products.FacetClassifier.Contracts.FacetsMatching.GetJoinedMarkupForFacets;
using static Khaos.Avalanche.EnumerableExtensions;
using static System.Collections.Immutable.ImmutableArray;

namespace Platform.Products.FacetClassifier.Facets.GetDynamicMarkup;

public sealed class QueryHandler : IRequestHandler<Query, IReadOnlyCollection<ResultElement>>
{
    private readonly IMediator mediator;

    public QueryHandler(IMediator mediator)
    {
        this.mediator = mediator;
    }

    public async Task<IReadOnlyCollection<ResultElement>> Handle(Query request, CancellationToken cancellationToken)
    {
        var joinedFacetsMarkup = await mediator.Send(
            new Contracts.FacetsMatching.GetJoinedMarkupForFacets.Query(
                request.LocalityId,
                request.LanguageId,
                request.Facets,
                false,
                false),
            cancellationToken);

        // Takes up to four ids from each markup entry: the expertly assigned class, two expertly
        // predicted classes and the automatic one. Nulls are dropped, so a single request resolves
        // all names. Duplicate ids are passed on as they are.
        var classNamesMap = await mediator.Send(
            new Contracts.Classes.Get.GetIdNamesMap.Query(joinedFacetsMarkup.Select(facetMarkup => new[]
                    {
                        facetMarkup.Classes.ExpertlyAssigned?.Id, facetMarkup.Classes.ExpertlyPredicted?.First?.Id,
                        facetMarkup.Classes.ExpertlyPredicted?.Second?.Id, facetMarkup.Classes.AutomaticPredicted?.Id
                    })
                    .Flatten()
                    .Where(id => id.HasValue)
                    .Select(id => id!.Value)
                    .ToImmutableArray()),
            cancellationToken);

        // This is an inner join. Facets without a markup entry, and markup without a requested
        // facet, are left out. A facet id repeated on either side gives one element for each
        // matching pair. The automatic class is built inline because it also carries its decision
        // value. Its name lookup throws if the id is missing from the map.
        return request.Facets.Join(joinedFacetsMarkup,
                facet => facet.Id,
                facetMarkup => facetMarkup.Id,
                (facet, markup) => new ResultElement(
                    facet.Id,
                    facet.Name,
                    markup.MarkedUpByCutsPercent,
                    new ClassesInfo(
                        IdNameFromNullableId(markup.Classes.ExpertlyAssigned, classNamesMap),
                        new ExpertlyPredictedClassInfo(
                            IdNameFromNullableId(markup.Classes.ExpertlyPredicted?.First, classNamesMap),
                            IdNameFromNullableId(markup.Classes.ExpertlyPredicted?.Second, classNamesMap)
                        ),
                        markup.Classes.AutomaticPredicted != null
                            ? new AutomaticClassInfo(
                                markup.Classes.AutomaticPredicted.Id,
                                classNamesMap[markup.Classes.AutomaticPredicted.Id].Name,
                                markup.Classes.AutomaticPredicted.DecisionValue)
                            : null),
                    markup.Cuts,
                    markup.Features))
            .ToImmutableArray();
    }

    /// <summary>
    /// Returns null when there is no dto. Otherwise the dictionary indexer throws
    /// KeyNotFoundException if the id is not in the map.
    /// </summary>
    private static IdName? IdNameFromNullableId(IdDto? dto, IReadOnlyDictionary<Guid, IdName> map)
    {
        return dto == null ? null : map[dto.Id];
    }
}
