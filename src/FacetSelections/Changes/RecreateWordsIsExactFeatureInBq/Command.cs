/*
 * Request naming the facet selection whose BigQuery word-feature table is rebuilt.
 */
using MediatR;

namespace Platform.Products.FacetClassifier.FacetSelections.Changes.RecreateWordsIsExactFeatureInBq;

public sealed record Command(Guid FacetSelectionId) : IRequest;
