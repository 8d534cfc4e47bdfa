// Stand-in for the expert predictor's contracts: cuts, features, coverage and classes of facets.
using MediatR;

namespace Platform.Products.FacetClassifier.ExpertPredictor.Contracts.CutsFeaturesAndClasses.GetForFacets;

public record Query(string LocalityId, string LanguageId, IReadOnlyCollection<IdNameGtin> Facets)
	: IRequest<IReadOnlyCollection<FacetWithCutsFeaturesCoverageAndClasses>>;
