// Stand-in for the expert predictor's contracts: events on a class's facet search.
namespace Platform.Products.FacetClassifier.ExpertPredictor.Contracts.Classes;

public record FacetSearchCreatedOrUpdatedEvent(
	string LocalityId,
	string LanguageId,
	Guid ClassId,
	Definition Definition,
	ICollection<Guid> ParentIdsChain,
	ICollection<Definition> ParentDefinitions);

public record FacetSearchDeletedEvent(string LocalityId, string LanguageId, Guid ClassId);
