/*
 * Builds identifier suggestions from cuts: an optional language filter and an optional
 * case-insensitive Id prefix narrow the set, then the total is counted and one page of Ids is
 * returned.
 */
using Core.Contracts;
using Microsoft.EntityFrameworkCore;
using Platform.Products.FacetClassifier.Storage;

namespace Platform.Products.FacetClassifier.Cuts.GetSuggestions;

public sealed class QueryHandler : IRequestHandler<Query, PageableReadOnlyCollection<IdName<string>>>
{
	private readonly FacetClassifierDbContext _dbContext;

	public QueryHandler(FacetClassifierDbContext dbContext) =>
		_dbContext = dbContext;

	public async Task<PageableReadOnlyCollection<IdName<string>>> Handle
	(
		Query request,
		CancellationToken cancellationToken
	)
	{
		var query = _dbContext.Cuts.AsQueryable().AsNoTracking();
		if (!string.IsNullOrWhiteSpace(request.LanguageId))
		{
			// Trimmed and lowercased before the equality check, so " EN " is compared as "en".
			var language = request.LanguageId.Trim().ToLowerInvariant();
			query = query.Where(f => f.LanguageId == language);
		}

		// ILike is a PostgreSQL case-insensitive LIKE, and the trailing % makes Name a prefix, so
		// "ab" matches Ids starting with "AB" or "ab".
		if (!string.IsNullOrWhiteSpace(request.Name))
			query = query.Where(f => EF.Functions.ILike(f.Id, $"{request.Name}%"));

		// Counted over the filtered query before paging.
		var total = await query.CountAsync(cancellationToken);
		var (page, pageCount) = request.As<IPageableRequest>().GetNormalizedValues();
		// Ordering by Id keeps pages stable; with page = 2 and pageCount = 100, 200 rows are skipped.
		var items = await query.OrderBy(b => b.Id)
		                       .Skip((int) (page * pageCount))
		                       .Take((int) pageCount)
		                       .ToListAsync(cancellationToken);

		// The Id is used for both Id and Name of each suggestion.
		return new PageableReadOnlyCollection<IdName<string>>(total, items.Select(x => new IdName<string>
		                                                                                     {
			                                                                                     Id   = x.Id,
			                                                                                     Name = x.Id
		                                                                                     }));
	}
}
