/*
 * Request to write a class onto every facet of a selection.
 */
using MediatR;

namespace Platform.Products.FacetClassifier.Classes.FacetSelectionBinding.SetClassToFacetsInBq;

public record Command(Guid FacetSelectionId, Guid ClassId) : IRequest<long>;
