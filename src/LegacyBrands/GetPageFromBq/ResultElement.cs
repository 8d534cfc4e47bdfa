/*
 * Page row for legacy brands read from BigQuery: id, name and facet count.
 */
namespace Platform.Products.FacetClassifier.LegacyBrands.GetPageFromBq;

public record ResultElement(Guid Id, string Name, long FacetsCount);
