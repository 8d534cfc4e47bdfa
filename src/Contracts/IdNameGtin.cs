namespace Platform.Products.FacetClassifier.Contracts;

/// <summary>
/// A facet as it is sent for markup: its id, name and GTIN.
/// </summary>
public record IdNameGtin(Guid Id, string Name, string Gtin);
