/*
 * Legacy brands can be sorted only by name.
 */
namespace Platform.Products.FacetClassifier.LegacyBrands;

public enum SortType
{
	Name
}
