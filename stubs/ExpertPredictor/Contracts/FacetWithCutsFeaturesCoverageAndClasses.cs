// Stand-in for the expert predictor's contracts: a facet's cuts, features, words, cut coverage and predicted classes.
namespace Platform.Products.FacetClassifier.ExpertPredictor.Contracts;

/// <summary>Cuts are keyed by the cut; CutsCoverageRatio is the share of the name's words the cuts cover.</summary>
public record FacetWithCutsFeaturesCoverageAndClasses(
	Guid Id,
	IReadOnlyDictionary<string, FacetWithCutsFeaturesCoverageAndClasses.CutInfo> Cuts,
	IReadOnlyCollection<string> Words,
	double CutsCoverageRatio,
	Guid? FirstClassId,
	Guid? SecondClassId,
	FacetWithCutsFeaturesCoverageAndClasses.ClassesSearchInfo SearchInfo)
{
	public record CutInfo(int Position, IReadOnlyCollection<string> Features);

	public record ClassesSearchInfo(GtinSearchInfo GtinInfo, ClassSearchInfo FirstClass, ClassSearchInfo SecondClass);

	public record GtinSearchInfo(string Gtin, string GtinStatus, string ErrorMessage);

	public record ClassSearchInfo(Guid ClassId, string SatisfactionType);
}
