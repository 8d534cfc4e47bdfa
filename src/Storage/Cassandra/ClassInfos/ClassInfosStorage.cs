/*
 * Keeps one automatic prediction and one expert class per facet in two in-memory tables keyed by
 * facet id. A write replaces the facet's earlier row, and a read skips facets that have no row.
 * Every method finishes at once and hands its result back in an already completed Task.
 */
using Stubs.Cassandra;

namespace Platform.Products.FacetClassifier.Storage.Cassandra.ClassInfos;

/// <summary>
/// Keeps the class infos in two tables keyed by facet id.
/// </summary>
public sealed class ClassInfosStorage : IStorage
{
	readonly InMemoryTable<Guid, AutomaticClassPrediction> _automaticClasses = new();
	readonly InMemoryTable<Guid, ExpertClass> _expertClasses = new();

	public Task<IReadOnlyCollection<AutomaticClassPrediction>> GetAutomaticClasses(IEnumerable<Guid> facetIds) =>
		Task.FromResult(_automaticClasses.Read(facetIds));

	public Task<IReadOnlyCollection<ExpertClass>> GetExpertClasses(IEnumerable<Guid> facetIds) =>
		Task.FromResult(_expertClasses.Read(facetIds));

	/// <summary>
	/// When one call has several predictions for the same facet, the last one enumerated is the one
	/// kept.
	/// </summary>
	public Task WriteAutomaticClassesPrediction(IEnumerable<AutomaticClassPrediction> predictions)
	{
		foreach (var prediction in predictions)
			_automaticClasses.Write(prediction.FacetId, prediction);

		return Task.CompletedTask;
	}

	public Task WriteExpertClasses(IEnumerable<ExpertClass> expertClasses)
	{
		foreach (var expertClass in expertClasses)
			_expertClasses.Write(expertClass.FacetId, expertClass);

		return Task.CompletedTask;
	}
}
