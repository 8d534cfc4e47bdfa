/*
 * Reads one class facet search by its class and language key, without change tracking, and maps it
 * to the contract type. It throws not found when no row matches.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Platform.Products.FacetClassifier.Storage;

namespace Platform.Products.FacetClassifier.ClassFacetSearches.GetByKey;

public sealed class QueryHandler : IRequestHandler<Query, FacetSearch>
{
    private readonly FacetClassifierDbContext _dbContext;

    public QueryHandler(FacetClassifierDbContext dbContext)
    {
        _dbContext = dbContext;
    }

	public async Task<FacetSearch> Handle(Query request, CancellationToken cancellationToken)
	{
		// No tracking is needed because the entity is only mapped and returned, never saved back.
		var storageEntity = await _dbContext.ClassFacetSearches
			.AsNoTracking()
			.AsQueryable()
			.WhereKey(request)
			.SingleOrDefaultAsync(cancellationToken);

		if (storageEntity is null)
		{
			throw new Core.Exceptions.NotFoundException();
		}

		return FacetSearch.FromStorageEntity(storageEntity);
	}
}
