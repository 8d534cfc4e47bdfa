/*
 * A notification with no data that asks for inherited features to be updated.
 */
using MediatR;

namespace Platform.Products.FacetClassifier.Cuts.FeatureInheritance.ShouldUpdateInheritedFeatures;

public record Event : INotification;
