using Platform.Products.FacetClassifier.Contracts.FacetsMatching.GetJoinedMarkupForFacets;
using ResultElement = Platform.Products.FacetClassifier.Contracts.FacetsMatching.GetResultingClassIdForFacets.ResultElement;

namespace Platform.Products.FacetClassifier.Contracts.FacetsMatching.GetResultClassesForFacetsFullData;

/// <summary>
/// The resulting classes of facets together with the markup they were worked out from.
/// </summary>
public record Query(
	string LocalityId,
	string LanguageId,
	IReadOnlyCollection<IdNameGtin> Facets,
	bool SkipPrediction,
	bool UseSnapshot) : IRequest<Response>;

public record Response(
	IReadOnlyCollection<FacetMarkup> FacetsMarkup,
	IReadOnlyCollection<ResultElement> ResultClasses);
