/*
 * Requests facet counts per class for one facet selection, with sort settings.
 */
using MediatR;

namespace Platform.Products.FacetClassifier.Classes.Get.GetIdsForSelection;

public record Query(
    System.Guid FacetSelectionId,
	SortType SortBy,
    Core.Contracts.SortDirectionType SortDirection
) : IRequest<Result>;
