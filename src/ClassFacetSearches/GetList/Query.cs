/*
 * A MediatR request for facet searches, optionally limited to one class.
 */
using MediatR;
using Platform.Products.FacetClassifier.Contracts.ClassFacetSearches;

namespace Platform.Products.FacetClassifier.ClassFacetSearches.GetList;

public record Query(Guid? ClassId) : IRequest<IReadOnlyCollection<FacetSearch>>
{
}
