/*
 * Request to write a class onto one selection's facet table.
 */
using MediatR;

namespace Platform.Products.FacetClassifier.Classes.FacetSelectionBinding.FeaturesRecalculation.SelectionsChanged.SetExpertClassToBq;

public record Command(Guid FacetSelectionId, Guid ClassId) : IRequest<long>;
