/*
 * Legacy tags can be sorted by name alone.
 */
namespace Platform.Products.FacetClassifier.LegacyTags;

public enum SortType
{
    Name
}
