namespace Platform.Products.FacetClassifier.Contracts.Facets;

/// <summary>
/// A cut of a facet's name; Position is null when it is not known.
/// </summary>
public record CutWithPosition(string Cut, int? Position);
