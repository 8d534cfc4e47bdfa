/*
 * Reads cuts untracked with their features, optionally narrowed to one language, counts every
 * match, then returns one ordered page mapped from storage entities to Cut.
 */
using Core.Contracts;
using Microsoft.EntityFrameworkCore;
using Platform.Products.FacetClassifier.Storage;
using Platform.Products.FacetClassifier.Storage.Cuts;

namespace Platform.Products.FacetClassifier.Cuts.GetPage;

public sealed class QueryHandler : IRequestHandler<Query, PageableReadOnlyCollection<Cut>>
{
	private readonly FacetClassifierDbContext _dbContext;

	public QueryHandler(FacetClassifierDbContext dbContext) =>
		_dbContext = dbContext;

	public async Task<PageableReadOnlyCollection<Cut>> Handle
	(
		Query request,
		CancellationToken cancellationToken
	)
	{
		var query = _dbContext.Cuts.AsNoTracking()
		                      .Include(c => c.CutFeatures)
		                      .AsQueryable();

		if (!string.IsNullOrWhiteSpace(request.LanguageId))
		{
			// Trimmed and lowercased, so input like " EN " is compared as "en".
			var languageId = request.LanguageId.Trim().ToLowerInvariant();
			query = query.Where(c => c.LanguageId == languageId);
		}

		// Counted before Skip and Take, so the total covers all matches, not just this page.
		var total = await query.CountAsync(cancellationToken);
		var (page, pageCount) = request.As<IPageableRequest>().GetNormalizedValues();

		// Language then Id gives a fixed order; page 3 with pageCount 50 skips 150 rows.
		var items = await query.OrderBy(c => c.LanguageId).ThenBy(c => c.Id)
		                       .Skip((int) (page * pageCount))
		                       .Take((int) pageCount)
		                       .ToArrayAsync(cancellationToken);

		return new PageableReadOnlyCollection<Cut>(total, items.Select(Cut.FromStorageEntity));
	}
}
