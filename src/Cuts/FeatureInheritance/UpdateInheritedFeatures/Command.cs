/*
 * Requests an update of inherited features for every language.
 */
using MediatR;

namespace Platform.Products.FacetClassifier.Cuts.FeatureInheritance.UpdateInheritedFeatures;

public record Command : IRequest;
