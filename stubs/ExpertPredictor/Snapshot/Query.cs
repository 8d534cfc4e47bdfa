// Stand-in for the expert predictor snapshot's contracts: the GetForFacets query answered from a snapshot.
using MediatR;
using Platform.Products.FacetClassifier.ExpertPredictor.Contracts;

namespace Platform.Products.ExpertPredictorSnapshot.Contracts.CutsFeaturesAndClasses.GetForFacets;

public record Query(string LocalityId, string LanguageId, IReadOnlyCollection<IdNameGtin> Facets)
	: IRequest<IReadOnlyCollection<FacetWithCutsFeaturesCoverageAndClasses>>;
