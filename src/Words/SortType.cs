/*
 * Two sort keys, valued 0 and 1 in declaration order.
 */
namespace Platform.Products.FacetClassifier.Words;

public enum SortType
{
	/// <summary>
	/// Being 0, this is what an unset SortType falls back to.
	/// </summary>
	IndexedFacets,
	IsExactFeature
}
