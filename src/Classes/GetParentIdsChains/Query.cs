/*
 * For each requested class id that exists, returns the chain of ancestor ids, nearest parent
 * first. Ids with no matching class are simply absent from the result. The query eagerly loads six
 * levels of parents. GetParentIdsChain follows a parent only when both ParentId and the loaded
 * Parent are present, so it stops where the loaded levels end.
 */
using System.Collections.Immutable;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Platform.Products.FacetClassifier.Storage;
using Platform.Products.FacetClassifier.Storage.Classes;

namespace Platform.Products.FacetClassifier.Classes.GetParentIdsChains;

public sealed record Query(IReadOnlyCollection<Guid> Ids)
	: IRequest<IReadOnlyCollection<ResultElement>>;

public sealed class QueryHandler : IRequestHandler<Query, IReadOnlyCollection<ResultElement>>
{
	private readonly FacetClassifierDbContext _dbContext;

	public QueryHandler(FacetClassifierDbContext dbContext)
	{
		_dbContext = dbContext;
	}

	public async Task<IReadOnlyCollection<ResultElement>> Handle(Query request, CancellationToken cancellationToken)
	{
		var storedClasses = await _dbContext.Classes
			.AsNoTracking()
			.Where(c => request.Ids.Contains(c.Id))
			.Include(c => c.Parent)
			.ThenInclude(c => c!.Parent)
			.ThenInclude(c => c!.Parent)
			.ThenInclude(c => c!.Parent)
			.ThenInclude(c => c!.Parent)
			.ThenInclude(c => c!.Parent)
			.ToListAsync(cancellationToken);

		return storedClasses
			.Select(x => new ResultElement(
				x.Id,
				GetParentIdsChain(x).ToImmutableArray()))
			.ToImmutableArray();
	}

	private static IEnumerable<Guid> GetParentIdsChain(Class @class)
	{
		// The parent id is yielded before recursing, so the nearest ancestor comes first. For
		// example, C under B under A gives [B, A].
		if (@class is { ParentId: not null, Parent: not null })
		{
			yield return @class.ParentId.Value;

			foreach (var x in GetParentIdsChain(@class.Parent))
			{
				yield return x;
			}
		}
	}
}

public sealed record ResultElement(Guid ClassId, IReadOnlyCollection<Guid> ParentIdsChain);
