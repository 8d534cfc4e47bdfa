/*
 * Request naming the facet selection whose BigQuery legacy brands table is rebuilt.
 */
using MediatR;

namespace Platform.Products.FacetClassifier.FacetSelections.Changes.RecreateLegacyBrandsInBq;

public sealed record Command(Guid FacetSelectionId) : IRequest;
