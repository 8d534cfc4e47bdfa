/*
 * Request naming the facet selection whose BigQuery legacy tags table is rebuilt.
 */
using MediatR;

namespace Platform.Products.FacetClassifier.FacetSelections.Changes.RecreateLegacyTagsInBq;

public sealed record Command(Guid FacetSelectionId) : IRequest;
