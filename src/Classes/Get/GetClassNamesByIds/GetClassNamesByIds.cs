/*
 * Looks up the id and name of each stored class whose id is in the requested set. Ids that match
 * no class are skipped, so the result can be shorter than the input.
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

namespace Platform.Products.FacetClassifier.Classes.Get.GetClassNamesByIds;

public record Query(IReadOnlyCollection<Guid> Ids) : IRequest<IReadOnlyCollection<IdName>>;

public sealed class QueryHandler : IRequestHandler<Query, IReadOnlyCollection<IdName>>
{
    private readonly FacetClassifierDbContext _dbContext;

    public QueryHandler(FacetClassifierDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    /// <summary>
    /// EF Core runs the Contains filter in the database. An empty Ids collection gives an empty
    /// list. With no OrderBy, the order of results is whatever the database returns.
    /// </summary>
    public async Task<IReadOnlyCollection<IdName>> Handle(Query request, CancellationToken cancellationToken) =>
        await _dbContext.Classes
            .AsQueryable()
            .AsNoTracking()
            .Select(c => new IdName { Id = c.Id, Name = c.Name })
            .Where(c => request.Ids.Contains(c.Id))
            .ToListAsync(cancellationToken);
}
