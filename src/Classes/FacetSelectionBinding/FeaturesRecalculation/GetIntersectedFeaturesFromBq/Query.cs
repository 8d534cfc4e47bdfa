/*
 * Asks which of the given features occur among one class's facets.
 */
using Core.Contracts;
using MediatR;

namespace Platform.Products.FacetClassifier.Classes.FacetSelectionBinding.FeaturesRecalculation.GetIntersectedFeaturesFromBq;

public record Query(Guid ClassId, IReadOnlyCollection<string> Features) : IRequest<IReadOnlyCollection<string>>;
