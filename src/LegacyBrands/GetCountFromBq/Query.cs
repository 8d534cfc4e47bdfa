/*
 * MediatR request to count a facet selection's legacy brands, optionally filtered by name.
 */
using MediatR;

namespace Platform.Products.FacetClassifier.LegacyBrands.GetCountFromBq;

public record Query(Guid FacetSelectionId, string? NameContains)
	: IRequest<long>;
