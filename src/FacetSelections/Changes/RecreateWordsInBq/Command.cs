/*
 * Request naming the facet selection whose BigQuery words table is rebuilt.
 */
using MediatR;

namespace Platform.Products.FacetClassifier.FacetSelections.Changes.RecreateWordsInBq;

public sealed record Command(Guid FacetSelectionId) : IRequest;
