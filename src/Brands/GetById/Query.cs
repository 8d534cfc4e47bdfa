using Core.Contracts;
using MediatR;

namespace Platform.Products.FacetClassifier.Brands.GetById;

/// <summary>
/// An id missing from the brand view is NotFoundException.
/// </summary>
public record Query(Guid Id) : IRequest<IdName>;
