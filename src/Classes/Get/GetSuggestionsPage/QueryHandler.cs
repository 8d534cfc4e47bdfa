/*
 * Suggests classes whose names begin with the requested text, matched case-insensitively through
 * the PostgreSQL ILIKE function, and loads each class's parent along with it. The total is counted
 * after the optional locality filter and before paging. Results are ordered by name, with Id as
 * the tie-breaker, so that pages stay stable.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Core.Contracts;
using Microsoft.EntityFrameworkCore;
using Platform.Products.FacetClassifier.Storage;
using Platform.Products.FacetClassifier.Storage.Classes;

namespace Platform.Products.FacetClassifier.Classes.Get.GetSuggestionsPage;

public sealed class QueryHandler : IRequestHandler<Query, PageableReadOnlyCollection<ResultElement>>
{
	private readonly FacetClassifierDbContext _dbContext;

	public QueryHandler(
		FacetClassifierDbContext dbContext)
	{
		_dbContext = dbContext;
	}

	public async Task<PageableReadOnlyCollection<ResultElement>> Handle(
		Query request,
		CancellationToken cancellationToken)
	{
		var (page, pageCount) = request.As<IPageableRequest>().GetNormalizedValues();

		var query = _dbContext
			.Classes
			.AsQueryable()
			.AsNoTracking()
			.Include(c => c.Parent)
			.Where(c => EF.Functions.ILike(c.Name, string.Format("{0}%", request.Name)));

		// If LocalityId is null, empty or whitespace, the query is not filtered by locality.
		if (!string.IsNullOrWhiteSpace(request.LocalityId))
			query = query.Where(x => x.LocalityId == request.LocalityId);

		var totalCount = await query
			.CountAsync(cancellationToken);

		// Page 1 with pageCount 5 skips the first 5 sorted rows. Ordering by Id as well keeps
		// classes that share a name in a fixed order across pages.
		var entities = await query
			.OrderBy(c => c.Name)
			.ThenBy(c => c.Id)
			.Skip((int)(page * pageCount))
			.Take((int)pageCount)
			.ToListAsync(cancellationToken);

		return new PageableReadOnlyCollection<ResultElement>
		{
			TotalCount = (uint)totalCount,
			Items = entities
				.Select(ResultElement.FromStorageEntity)
				.ToImmutableArray()
		};
	}
}
