namespace Platform.Products.FacetClassifier.Storage;

/// <summary>
/// Stored terms of one query group; an excluded group (IsExcluded true) rules its terms out.
/// </summary>
public record QueryGroup
{
	public bool? IsExcluded { get; init; }
	public IReadOnlyCollection<string> Query { get; init; }
}
