/*
 * Request that carries facet markups with their class ids; MediatR answers it with a read-only
 * collection of result elements.
 */
using System.Collections.Generic;
using Platform.Products.FacetClassifier.Contracts.FacetsMatching.GetJoinedMarkupForFacets;
using MediatR;

namespace Platform.Products.FacetClassifier.FacetsMatching.GetResultingClassIdForFacets.GetFacetsWithNoParentClassIds
{
    public record Query(
        IReadOnlyCollection<FacetMarkup> FacetsWithClasses
    ) : IRequest<IReadOnlyCollection<ResultElement>>;
}
