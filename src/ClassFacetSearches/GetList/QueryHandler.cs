/*
 * Reads facet searches without change tracking and with their class loaded, optionally for one
 * class only. It orders them by class id, then language id, and maps each row to the contract
 * type.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Platform.Products.FacetClassifier.Contracts.ClassFacetSearches;
using Platform.Products.FacetClassifier.Storage;

namespace Platform.Products.FacetClassifier.ClassFacetSearches.GetList;

public sealed class QueryHandler : IRequestHandler<Query, IReadOnlyCollection<FacetSearch>>
{
    private readonly FacetClassifierDbContext _dbContext;

    public QueryHandler(FacetClassifierDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<IReadOnlyCollection<FacetSearch>> Handle(Query request, CancellationToken cancellationToken)
    {
        var query = _dbContext.ClassFacetSearches.AsQueryable().AsNoTracking().Include(cfs => cfs.Class).AsQueryable();

        // A null ClassId applies no filter, so searches of every class are returned.
        if (request.ClassId.HasValue)
        {
            query = query.Where(cfs => cfs.ClassId == request.ClassId);
        }

        // Ordering runs in the database; after AsAsyncEnumerable, each row streams back and
        // FromStorageEntity maps it in memory.
        return await query.OrderBy(x => x.ClassId).ThenBy(x => x.LanguageId)
            .AsAsyncEnumerable()
            .Select(FacetSearch.FromStorageEntity)
            .ToListAsync(cancellationToken);
    }
}
