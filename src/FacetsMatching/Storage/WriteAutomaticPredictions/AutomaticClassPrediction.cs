/*
 * Input shape for one automatic prediction: a facet, its predicted class, and a decision value.
 */
namespace Platform.Products.FacetClassifier.FacetsMatching.Storage.WriteAutomaticPredictions;

public record AutomaticClassPrediction(
    Guid FacetId,
    Guid AutomaticClassId,
    decimal DecisionValue);
