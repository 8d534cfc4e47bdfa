using Core.Contracts;
using Platform.Products.FacetClassifier.Contracts.Facets;

namespace Platform.Products.FacetClassifier.Contracts.FacetsMatching.GetJoinedMarkupForFacets;

/// <summary>
/// Markup and classes of facets sharing one locality and language. SkipPrediction leaves the
/// expert predictor out; UseSnapshot asks its snapshot instead of the live one.
/// </summary>
public record Query(
	string LocalityId,
	string LanguageId,
	IReadOnlyCollection<IdNameGtin> Facets,
	bool SkipPrediction,
	bool UseSnapshot) : IRequest<IReadOnlyCollection<FacetMarkup>>;

/// <summary>
/// MarkedUpByCutsPercent is a whole percent.
/// </summary>
public record FacetMarkup(
	Guid Id,
	uint MarkedUpByCutsPercent,
	FacetMarkup.ClassesInfo Classes,
	IReadOnlyCollection<CutWithPosition> Cuts,
	IReadOnlyCollection<string> Features,
	IReadOnlyCollection<string> Words)
{
	public record ClassesInfo(
		IdDto ExpertlyAssigned,
		ExpertlyPredictedClassInfo ExpertlyPredicted,
		AutomaticClassInfo AutomaticPredicted);

	public record ExpertlyPredictedClassInfo(IdDto First, IdDto Second, ClassesSearchInfo SearchInfo);

	public record AutomaticClassInfo(Guid Id, decimal DecisionValue);
}
