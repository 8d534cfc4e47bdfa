// Stand-in for the expert predictor's contracts: events on a cut and its features.
namespace Platform.Products.FacetClassifier.ExpertPredictor.Contracts.CutsAndFeatures;

public record CutCreatedOrUpdatedEvent(string LanguageId, string Cut, IReadOnlyCollection<string> Features);

public record CutDeletedEvent(string LanguageId, string Cut);
