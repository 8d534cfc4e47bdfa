/*
 * Sort keys here: common facet count or exact word.
 */
namespace Platform.Products.FacetClassifier.Features.Slow;

public enum SortType
{
    CommonFacetCount,
    IsExactWord
}
