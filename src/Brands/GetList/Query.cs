using Core.Contracts;
using MediatR;

namespace Platform.Products.FacetClassifier.Brands.GetList;

/// <summary>
/// Brands of the given ids; ids missing from the brand view are left out.
/// </summary>
public record Query(IReadOnlyCollection<Guid> Ids) : IRequest<IReadOnlyCollection<IdName>>;
