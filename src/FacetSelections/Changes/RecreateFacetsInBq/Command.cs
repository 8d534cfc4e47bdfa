/*
 * MediatR request to rebuild a facet selection's BigQuery table from its filters and features,
 * optionally starting from another selection.
 */
using MediatR;
using static Platform.Products.FacetClassifier.Storage.FacetSelections.Definition;

namespace Platform.Products.FacetClassifier.FacetSelections.Changes.RecreateFacetsInBq;

public sealed record Command(Guid FacetSelectionId, FiltersDefinition Filters,
    FeaturesDefinition Features, Guid? SourceFacetSelectionId) : IRequest;
