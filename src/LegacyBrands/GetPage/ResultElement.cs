/*
 * One row of a legacy brand page: brand id, name and facet count.
 */
namespace Platform.Products.FacetClassifier.LegacyBrands.GetPage;

public record ResultElement(Guid Id, string Name, long FacetsCount);
