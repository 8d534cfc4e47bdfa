/*
 * For each requested class id found in storage, returns that id paired with the class's brand id
 * wrapped in IdDto. Unknown ids are left out of the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Core.Contracts;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Platform.Products.FacetClassifier.Storage;

namespace Platform.Products.FacetClassifier.Classes.Get.GetClassesWithBrands;

public record Query(IReadOnlyCollection<Guid> Ids) : IRequest<IReadOnlyCollection<ResultElement>>;

/// <summary>
/// A null BrandId means the class has no brand.
/// </summary>
public record ResultElement(Guid Id, IdDto? BrandId);

public sealed class QueryHandler : IRequestHandler<Query, IReadOnlyCollection<ResultElement>>
{
    private readonly FacetClassifierDbContext _dbContext;

    public QueryHandler(FacetClassifierDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    /// <summary>
    /// Only the id filter runs in the database. Whole entities are loaded, and the brand id is
    /// wrapped in memory after ToArrayAsync. For example, a class whose BrandId is null becomes
    /// ResultElement(Id, null).
    /// </summary>
    public async Task<IReadOnlyCollection<ResultElement>> Handle(Query request, CancellationToken cancellationToken) =>
        (await _dbContext.Classes
                .AsQueryable()
                .AsNoTracking()
                .Where(c => request.Ids.Contains(c.Id))
                .ToArrayAsync(cancellationToken))
            .Select(x => new ResultElement(x.Id, x.BrandId.HasValue ? new IdDto { Id = x.BrandId.Value } : null))
            .ToArray();
}
