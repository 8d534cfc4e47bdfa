/*
 * Request to move one selection's facets from the old class to the new one.
 */
using MediatR;

namespace Platform.Products.FacetClassifier.Classes.FacetSelectionBinding.FeaturesRecalculation.SelectionsChanged.RemoveExpertClassFormBq;

public record Command(Guid FacetSelectionId, Guid OldClassId, Guid? NewClassId) : IRequest<long>;
