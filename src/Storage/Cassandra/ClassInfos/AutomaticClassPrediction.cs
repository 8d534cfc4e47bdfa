namespace Platform.Products.FacetClassifier.Storage.Cassandra.ClassInfos;

/// <summary>
/// The automatic class predicted for a facet, with the prediction's decision value.
/// </summary>
public record AutomaticClassPrediction(
	Guid FacetId,
	Guid ClassId,
	decimal DecisionValue);
