/*
 * Whether a FacetSelectionBinding records a bind or an unbind; Bind, being 0, is the default.
 */
namespace Platform.Products.FacetClassifier.Storage.Binding;

public enum ActionType
{
	Bind,
	Unbind
}
