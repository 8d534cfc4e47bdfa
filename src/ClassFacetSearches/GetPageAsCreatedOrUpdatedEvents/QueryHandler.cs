/*
 * Returns one page of class facet searches as created-or-updated events, each loaded with the
 * related data the event needs and not tracked by the context. Rows are ordered by class and then
 * by language, and can be narrowed to classes under one parent class. The total is counted on the
 * filtered query before paging, so it covers every match and not just this page.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Platform.Products.FacetClassifier.Storage;
using Platform.Products.FacetClassifier.Storage.ClassFacetSearches;
using Core.Contracts;
using Platform.Products.FacetClassifier.Storage.Facets;

namespace Platform.Products.FacetClassifier.ClassFacetSearches.GetPageAsCreatedOrUpdatedEvents;

public sealed class QueryHandler : IRequestHandler<Query, PageableReadOnlyCollection<CreatedOrUpdatedEvent>>
{
	private readonly FacetClassifierDbContext _dbContext;

	public QueryHandler(
		FacetClassifierDbContext dbContext)
	{
		_dbContext = dbContext;
	}

	public async Task<PageableReadOnlyCollection<CreatedOrUpdatedEvent>> Handle(
		Query request,
		CancellationToken cancellationToken)
	{
		var query = _dbContext
			.ClassFacetSearches
			.AsQueryable()
			.AsNoTracking()
			.GetQueryableWithIncludesForCreatedOrUpdatedEvent();

		// A fixed order is needed so that Skip and Take return the same rows for the same page on
		// repeated calls.
		query = query.OrderBy(cfs => cfs.ClassId)
			.ThenBy(cfs => cfs.LanguageId);

		if (request.ParentClassId is not null)
			query = query.Where(x => x.Class.ParentId == request.ParentClassId.Value);

		// This is a separate database round trip, run before Skip and Take are applied.
		var totalCount = await query
			.CountAsync(cancellationToken);

		var (page, pageCount) = request.As<IPageableRequest>().GetNormalizedValues();

		// The page is zero-based: page 2 with pageCount 10 skips 20 rows and takes the next 10.
		query = query
			.Skip((int)(page * pageCount))
			.Take((int)pageCount);

		var entities = await query.ToListAsync(cancellationToken);

		return new PageableReadOnlyCollection<CreatedOrUpdatedEvent>(totalCount,
			entities
				.Select(CreatedOrUpdatedEvent.FromStorageEntity));
	}
}
