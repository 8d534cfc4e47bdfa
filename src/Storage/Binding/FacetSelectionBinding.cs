using Platform.Products.FacetClassifier.Storage.FacetSelections;

namespace Platform.Products.FacetClassifier.Storage.Binding;

/// <summary>
/// One bind or unbind of a selection to a class, with the selection's definition at that time.
/// </summary>
public class FacetSelectionBinding
{
	public Guid Id { get; set; }
	public DateTimeOffset CreatedAt { get; set; }
	public Guid ClassId { get; set; }
	public Guid FacetSelectionId { get; set; }
	public ActionType Action { get; set; }
	public Definition DefinitionSnapshot { get; set; }
}
