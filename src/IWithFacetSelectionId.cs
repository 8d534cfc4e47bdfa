namespace Platform.Products.FacetClassifier;

/// <summary>
/// A page request read from one facet selection's warehouse tables.
/// </summary>
public interface IWithFacetSelectionId
{
    Guid FacetSelectionId { get; }
}
