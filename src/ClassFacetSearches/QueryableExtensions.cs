/*
 * Shared query helpers for facet search rows: one filters by the class and language key, the other
 * adds the eager loads that the created-or-updated event needs to build its data.
 */
using Microsoft.EntityFrameworkCore;
using Platform.Products.FacetClassifier.Contracts.ClassFacetSearches;
using Platform.Products.FacetClassifier.Storage.ClassFacetSearches;
using Platform.Products.FacetClassifier.Storage.Classes;

namespace Platform.Products.FacetClassifier.ClassFacetSearches;

internal static class QueryableExtensions
{
	/// <summary>
	/// Both key parts must match, so the update handler's SingleOrDefaultAsync over this filter
	/// yields that row or none, and throws if several match.
	/// </summary>
	public static IQueryable<Storage.ClassFacetSearches.FacetSearch> WhereKey(this IQueryable<Storage.ClassFacetSearches.FacetSearch> queryable, Key key)
	{
		return queryable.Where(cfs => cfs.ClassId == key.ClassId && cfs.LanguageId == key.LanguageId);
	}

	/// <summary>
	/// Each Include chain walks one Parent step further and loads that ancestor's FacetSearches, so
	/// the five chains cover the parent through the fifth ancestor; for a class with only two
	/// ancestors the deeper chains just find no parent, and ancestors above the fifth are not
	/// loaded by this query.
	/// </summary>
	public static IQueryable<Storage.ClassFacetSearches.FacetSearch> GetQueryableWithIncludesForCreatedOrUpdatedEvent(
		this IQueryable<Storage.ClassFacetSearches.FacetSearch> queryable)
	{
		return queryable
			.Include(cfs => cfs.Class).ThenInclude(cl => cl.Parent)
				.ThenInclude(cl => cl.FacetSearches)
			.Include(cfs => cfs.Class).ThenInclude(cl => cl.Parent).ThenInclude(cl => cl.Parent)
				.ThenInclude(cl => cl.FacetSearches)
			.Include(cfs => cfs.Class).ThenInclude(cl => cl.Parent).ThenInclude(cl => cl.Parent)
				.ThenInclude(cl => cl.Parent)
					.ThenInclude(cl => cl.FacetSearches)
			.Include(cfs => cfs.Class).ThenInclude(cl => cl.Parent).ThenInclude(cl => cl.Parent)
				.ThenInclude(cl => cl.Parent).ThenInclude(cl => cl.Parent)
					.ThenInclude(cl => cl.FacetSearches)
			.Include(cfs => cfs.Class).ThenInclude(cl => cl.Parent).ThenInclude(cl => cl.Parent)
				.ThenInclude(cl => cl.Parent).ThenInclude(cl => cl.Parent).ThenInclude(cl => cl.Parent)
					.ThenInclude(cl => cl.FacetSearches);
	}
}
