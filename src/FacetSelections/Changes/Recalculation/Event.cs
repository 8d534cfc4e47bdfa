using FacetSelection = Platform.Products.FacetClassifier.Storage.FacetSelections.Definition;

namespace Platform.Products.FacetClassifier.FacetSelections.Changes.Recalculation;

/// <summary>
/// ChangedEvent as consumed from the bus; only the type differs.
/// </summary>
public record Event : ChangedEvent
{
    public Event(Guid id, FacetSelection previous) : base(id, previous)
    {
    }
}
