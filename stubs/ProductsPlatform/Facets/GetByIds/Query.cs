// Stand-in for the products platform's contracts: facets by their ids.
using MediatR;

namespace Platform.Products.Contracts.Facets.GetByIds;

public record Query(IReadOnlyCollection<Guid> Ids) : IRequest<IReadOnlyCollection<Facet>>;
