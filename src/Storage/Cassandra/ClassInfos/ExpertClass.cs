namespace Platform.Products.FacetClassifier.Storage.Cassandra.ClassInfos;

/// <summary>
/// The class an expert assigned to a facet; a null ClassId means no class.
/// </summary>
public record ExpertClass(
	Guid FacetId,
	Guid? ClassId,
	DateTimeOffset AssignedAt);
