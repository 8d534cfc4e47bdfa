namespace Platform.Products.FacetClassifier.Contracts.Facets;

/// <summary>
/// The warehouse column a facet page is sorted by.
/// </summary>
public enum SortType
{
	TotalAmount1M,
	TotalAmount3M,
	TotalAmount6M,
	AutomaticClassDecisionValue
}
