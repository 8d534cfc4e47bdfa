/*
 * One page row: a word, its facet count and its exact-feature flag.
 */
namespace Platform.Products.FacetClassifier.Words.GetPageFromBq;

public record ResultElement(string Name, long FacetsCount, bool IsExactFeature);
