/*
 * MediatR request carrying a facet selection id and its active feature names.
 */
using MediatR;

namespace Platform.Products.FacetClassifier.FacetSelections.Changes.RecreateExcludedFeaturesInBq;

public record Command(Guid FacetSelectionId, IReadOnlyCollection<string> ActiveFeatures) : IRequest;
