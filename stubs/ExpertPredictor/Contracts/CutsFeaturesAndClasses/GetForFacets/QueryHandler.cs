// Stand-in for the expert predictor and its snapshot: facets marked up from their names alone.
using MediatR;
using SnapshotQuery = Platform.Products.ExpertPredictorSnapshot.Contracts.CutsFeaturesAndClasses.GetForFacets.Query;

namespace Platform.Products.FacetClassifier.ExpertPredictor.Contracts.CutsFeaturesAndClasses.GetForFacets;

/// <summary>
/// Each lower-case word of a facet's name is a cut at its position (the first one kept when a word
/// repeats), with no features; no classes are predicted.
/// </summary>
public sealed class QueryHandler
	: IRequestHandler<Query, IReadOnlyCollection<FacetWithCutsFeaturesCoverageAndClasses>>,
		IRequestHandler<SnapshotQuery, IReadOnlyCollection<FacetWithCutsFeaturesCoverageAndClasses>>
{
	public Task<IReadOnlyCollection<FacetWithCutsFeaturesCoverageAndClasses>> Handle(Query request, CancellationToken cancellationToken) =>
		Task.FromResult(MarkUp(request.Facets));

	public Task<IReadOnlyCollection<FacetWithCutsFeaturesCoverageAndClasses>> Handle(SnapshotQuery request, CancellationToken cancellationToken) =>
		Task.FromResult(MarkUp(request.Facets));

	static IReadOnlyCollection<FacetWithCutsFeaturesCoverageAndClasses> MarkUp(IEnumerable<IdNameGtin> facets) =>
		facets.Select(MarkUp).ToArray();

	static FacetWithCutsFeaturesCoverageAndClasses MarkUp(IdNameGtin facet)
	{
		var words = facet.Name.ToLowerInvariant().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
		var cuts = new Dictionary<string, FacetWithCutsFeaturesCoverageAndClasses.CutInfo>();
		for (var position = 0; position < words.Length; position++)
			cuts.TryAdd(words[position], new FacetWithCutsFeaturesCoverageAndClasses.CutInfo(position, []));
		var coverage = words.Length == 0 ? 0 : (double)words.Count(cuts.ContainsKey) / words.Length;
		return new FacetWithCutsFeaturesCoverageAndClasses(facet.Id, cuts, words, coverage, null, null, null);
	}
}
