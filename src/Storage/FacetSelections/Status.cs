namespace Platform.Products.FacetClassifier.Storage.FacetSelections;

/// <summary>
/// Four values; the other names are aliases of them.
/// </summary>
public enum Status
{
	Unknown = 0,
	Ready = 1,
	InProcess = 2,
	BoundToClass = 3,

	Pending = InProcess,
	NeedRecalculation = InProcess,
	Unbinding = InProcess,
	Active = Ready,
	Unbound = Ready,
	Bound = BoundToClass
}
