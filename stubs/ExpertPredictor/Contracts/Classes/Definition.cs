// Stand-in for the expert predictor's contracts: a class's facet search definition.
namespace Platform.Products.FacetClassifier.ExpertPredictor.Contracts.Classes;

public record Definition(
	bool IsExactFeatures,
	bool GtinsOnlyIfFacetHasOne,
	QueryGroupCollection WordsQuery,
	QueryGroupCollection CutsQuery,
	QueryGroupCollection FeaturesQuery,
	IReadOnlyCollection<string> Gtins);

public record QueryGroupCollection(IReadOnlyCollection<QueryGroup> Groups);

public record QueryGroup(IReadOnlyCollection<string> Query, bool IsExcluded);
