/*
 * For each requested facet id, reads expert and automatic class ids from storage and merges them
 * into one response per facet. Two full outer joins do the work: the first pairs automatic with
 * expert classes by facet id, and the second pairs that result with the requested ids. So a facet
 * found in neither store still gets a response with both class ids null.
 */
using System.Collections.Immutable;
using Core.Extensions;
using MediatR;
using Platform.Products.FacetClassifier.Contracts.FacetsMatching.Storage.GetClassIdsByFacetIds;
using Platform.Products.FacetClassifier.Storage.Cassandra.ClassInfos;

namespace Platform.Products.FacetClassifier.FacetsMatching.Storage.GetClassIdsByFacetIds;

public sealed class QueryHandler : IRequestHandler<Query, IReadOnlyCollection<Response>>
{
    private readonly IStorage _storage;

    public QueryHandler(IStorage storage)
    {
        _storage = storage;
    }

    public async Task<IReadOnlyCollection<Response>> Handle(
        Query request, 
        CancellationToken cancellationToken)
    {
        // The two storage reads run one after the other, not concurrently.
        var automaticClasses = await _storage
            .GetAutomaticClasses(request.FacetIds);
        var expertClasses = await _storage
            .GetExpertClasses(request.FacetIds);

        var expertOrAutomaticClasses = automaticClasses
            .FullOuterJoin(
                expertClasses,
                automatic => automatic.FacetId,
                expert => expert.FacetId,
                (automatic, expert, facetId) =>
                    new Response(
                        facetId, 
                        expert?.ClassId,
                        automatic?.ClassId)
        );
        // Example: ids A and B are requested, and only A has an automatic class. A keeps (A, null,
        // automatic id) from the first join, and B is filled in here as (B, null, null).
        return expertOrAutomaticClasses
            .FullOuterJoin(
                request.FacetIds,
                classes => classes.FacetId,
                facetId => facetId,
                (classes, facetId, key) => classes ?? new Response(facetId, null, null)
            )
            .ToImmutableArray();
    }
}
