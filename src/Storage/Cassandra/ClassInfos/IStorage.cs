namespace Platform.Products.FacetClassifier.Storage.Cassandra.ClassInfos;

/// <summary>
/// Class infos of facets, one automatic prediction and one expert class per facet: the latest
/// write wins. Facets with nothing stored are left out of the results.
/// </summary>
public interface IStorage
{
	Task<IReadOnlyCollection<AutomaticClassPrediction>> GetAutomaticClasses(IEnumerable<Guid> facetIds);

	Task<IReadOnlyCollection<ExpertClass>> GetExpertClasses(IEnumerable<Guid> facetIds);

	Task WriteAutomaticClassesPrediction(IEnumerable<AutomaticClassPrediction> predictions);

	Task WriteExpertClasses(IEnumerable<ExpertClass> expertClasses);
}
