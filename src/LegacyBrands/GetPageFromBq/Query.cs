/*
 * MediatR request for one page of a facet selection's legacy brands, with optional name filter,
 * sorting and offset/limit paging.
 */
using MediatR;

namespace Platform.Products.FacetClassifier.LegacyBrands.GetPageFromBq;

public record Query(
	Guid FacetSelectionId,
	string? NameContains,
	SortType SortBy,
	Core.Contracts.SortDirectionType SortDirection,
	long Offset, long Limit)
	: IRequest<IReadOnlyCollection<ResultElement>>;
