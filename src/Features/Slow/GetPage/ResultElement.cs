/*
 * Positional record holding an id, a name, a facet count and an exact-word flag, compared by
 * value.
 */
namespace Platform.Products.FacetClassifier.Features.Slow.GetPage;

public record ResultElement(
    string Id,
    string Name,
    long FacetsCount,
    bool IsExactWord);
