/*
 * Requests one facet selection by id, answered with its Result.
 */
using MediatR;

namespace Platform.Products.FacetClassifier.FacetSelections.Get.GetById;

public record Query(Guid Id) : IRequest<Result>;
