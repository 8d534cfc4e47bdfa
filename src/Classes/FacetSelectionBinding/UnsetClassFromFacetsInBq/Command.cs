/*
 * Request to move a selection's facets from one class to another or none.
 */
using MediatR;

namespace Platform.Products.FacetClassifier.Classes.FacetSelectionBinding.UnsetClassFromFacetsInBq;

public record Command(Guid FacetSelectionId, Guid OldClassId, Guid? NewClassId) : IRequest<long>;
