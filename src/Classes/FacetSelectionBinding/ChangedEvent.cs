/*
 * MediatR notification reporting that a class and facet selection were bound or unbound.
 */
using MediatR;

namespace Platform.Products.FacetClassifier.Classes.FacetSelectionBinding;

public record ChangedEvent(
	Guid ClassId,
	Guid FacetSelectionId,
	ChangedEvent.BindingType Type
) : INotification
{
	public enum BindingType
	{
		Bind,
		Unbind
	}
}
