namespace Platform.Products.FacetClassifier.Contracts.ClassFacetSearches;

/// <summary>
/// The facet search of a class: word, cut and feature query groups and the GTINs it takes.
/// </summary>
public record Definition(
	bool IsExactFeatures,
	bool GtinsOnlyIfFacetHasOne,
	IReadOnlyCollection<QueryGroup<string>> WordsQuery,
	IReadOnlyCollection<QueryGroup<string>> CutsQuery,
	IReadOnlyCollection<QueryGroup<string>> FeaturesQuery,
	IReadOnlyCollection<string> Gtins)
{
	/// <summary>
	/// Converted as ClassFacetSearches.Definition converts it, so both follow the same rules.
	/// </summary>
	public static Definition FromStorageEntity(Storage.ClassFacetSearches.Definition definition) =>
		FacetClassifier.ClassFacetSearches.Definition.FromStorageEntity(definition);
}
