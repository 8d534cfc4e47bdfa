/*
 * Resolves class ids to id/name pairs. It reads the matching classes from the database without
 * change tracking, then adds a fallback entry for each requested id that had no row. The fallback
 * uses the id itself as its name, so no requested id is missing from the returned map.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Core.Contracts;

using MediatR;

using Microsoft.EntityFrameworkCore;

using Platform.Products.FacetClassifier.Contracts.Classes.Get.GetIdNamesMap;
using Platform.Products.FacetClassifier.Storage;

namespace Platform.Products.FacetClassifier.Classes.Get.GetIdNamesMap;

public sealed class QueryHandler: IRequestHandler<Query, IReadOnlyDictionary<System.Guid, IdName>>
{
    private readonly FacetClassifierDbContext _dbContext;

    public QueryHandler(FacetClassifierDbContext dbContext)
    {
        _dbContext = dbContext;
    }

	public async Task<IReadOnlyDictionary<System.Guid, IdName>> Handle(Query request, CancellationToken cancellationToken)
	{
		Dictionary<System.Guid, IdName> result = await _dbContext.Classes
            .AsNoTracking()
            .Where(c => request.Ids.Contains(c.Id))
            .Select(c => new IdName { Id = c.Id, Name = c.Name })
            .ToDictionaryAsync(c => c.Id, c => c, cancellationToken);

        // Except yields distinct ids not already in the keys, so a duplicated missing id is added
        // once. Its "N" form is 32 hex digits with no hyphens.
        foreach (System.Guid id in request.Ids.Except(result.Keys))
        {
			result.Add(id, new IdName { Id = id, Name = id.ToString("N") });
        }

		return result;
	}
}
