namespace Platform.Products.FacetClassifier.Features;

internal static class QueryableExtensions
{
	/// <summary>
	/// Both key parts are trimmed and lower-cased, so only rows stored in that form match. A null
	/// part throws.
	/// </summary>
	public static IQueryable<Storage.Features.Feature> WhereKey(this IQueryable<Storage.Features.Feature> queryable, Key key)
	{
		// The expressions below are only intended to be translated to SQL, don't try to substitute them with code

		var languageId = key.LanguageId.Trim().ToLowerInvariant();
		var id = key.Id.Trim().ToLowerInvariant();

		return queryable.Where(f =>
			f.LanguageId == languageId &&
			f.Id == id);
	}
}
