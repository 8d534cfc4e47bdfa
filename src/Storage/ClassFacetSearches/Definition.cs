namespace Platform.Products.FacetClassifier.Storage.ClassFacetSearches;

/// <summary>
/// Stored as jsonb in the facet search's row.
/// </summary>
public record Definition(
	bool IsExactFeatures,
	bool GtinsOnlyIfFacetHasOne,
	IReadOnlyCollection<QueryGroup> WordsQuery,
	IReadOnlyCollection<QueryGroup> CutsQuery,
	IReadOnlyCollection<QueryGroup> FeaturesQuery,
	IReadOnlyCollection<string> Gtins);
