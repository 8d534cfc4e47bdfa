// Stand-in for the expert predictor's contracts: a facet sent for prediction.
namespace Platform.Products.FacetClassifier.ExpertPredictor.Contracts;

public record IdNameGtin(Guid Id, string Name, string Gtin);
