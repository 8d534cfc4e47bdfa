/*
 * Request naming the facet selection whose BigQuery features table is rebuilt.
 */
using MediatR;

namespace Platform.Products.FacetClassifier.FacetSelections.Changes.RecreateFeaturesInBq;

public sealed record Command(Guid FacetSelectionId) : IRequest;
