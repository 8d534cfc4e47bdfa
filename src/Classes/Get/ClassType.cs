namespace Platform.Products.FacetClassifier.Classes.Get;

/// <summary>
/// How a class is assigned to the facets of a selection.
/// </summary>
public enum ClassType
{
	None,
	Expert,
	Automatic,
	ExpertAndAutomatic
}
