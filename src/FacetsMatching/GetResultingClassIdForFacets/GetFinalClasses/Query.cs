/*
 * Request for the last step of class resolution: it takes facets paired with classes from the
 * no-parent-class step and yields contract result elements.
 */
using MediatR;
using Platform.Products.FacetClassifier.FacetsMatching.GetResultingClassIdForFacets.GetFacetsWithNoParentClassIds;

namespace Platform.Products.FacetClassifier.FacetsMatching.GetResultingClassIdForFacets.GetFinalClasses;

public record Query(
	IReadOnlyCollection<ResultElement> FacetsWithClasses) : IRequest<IReadOnlyCollection<Platform.Products.FacetClassifier.Contracts.FacetsMatching.GetResultingClassIdForFacets.ResultElement>>;
