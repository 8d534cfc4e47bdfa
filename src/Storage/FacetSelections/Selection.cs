namespace Platform.Products.FacetClassifier.Storage.FacetSelections;

/// <summary>
/// A facet selection; BoundClassId is the class it is bound to, if any.
/// </summary>
public class Selection
{
	public Guid Id { get; set; }
	public Guid? ParentId { get; set; }
	public Guid? BoundClassId { get; set; }
	public Status Status { get; set; }
	public DateTimeOffset CreatedAt { get; set; }
	public DateTimeOffset UpdatedAt { get; set; }
	public Definition Definition { get; set; }
}
