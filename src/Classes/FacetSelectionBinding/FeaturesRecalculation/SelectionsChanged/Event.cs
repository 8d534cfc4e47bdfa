/*
 * Notification that a class and facet selection were bound or unbound, carrying the binding type.
 */
namespace Platform.Products.FacetClassifier.Classes.FacetSelectionBinding.FeaturesRecalculation.SelectionsChanged;

public record Event : ChangedEvent
{
    public Event(Guid classId, Guid facetSelectionId, ChangedEvent.BindingType type) : base(classId, facetSelectionId, type)
    {
    }
}
