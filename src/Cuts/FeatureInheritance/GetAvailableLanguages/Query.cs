/*
 * Requests the list of language ids that have cut features.
 */
using MediatR;

namespace Platform.Products.FacetClassifier.Cuts.FeatureInheritance.GetAvailableLanguages;

public record Query : IRequest<IReadOnlyCollection<string>>;
