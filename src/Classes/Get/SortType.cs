namespace Platform.Products.FacetClassifier.Classes.Get;

/// <summary>
/// Sorts of the classes found in a facet selection, flat and with hierarchy.
/// </summary>
public enum SortType
{
	CreatedDate,
	FacetsExpertCountFromCurrentSelection,
	FacetsAutomaticCountFromCurrentSelection
}
