namespace Platform.Products.FacetClassifier.Features.Slow.GetPageFromBq;

/// <summary>
/// Facets count is used here because we get this data from BigQuery,
/// so we have to return the same result that BigQuery returns.
/// </summary>
public record ResultElement(
    string Name,
    long FacetsCount,
    bool IsExactWord);
