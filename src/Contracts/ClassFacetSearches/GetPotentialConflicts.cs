namespace Platform.Products.FacetClassifier.Contracts.ClassFacetSearches.GetPotentialConflicts;

/// <summary>
/// Sibling classes whose facet search in the same language shares a feature term with this one.
/// A given Definition is checked instead of the stored one.
/// </summary>
public record Query(Guid ClassId, string LanguageId, Definition Definition)
	: Key(ClassId, LanguageId), IRequest<IReadOnlyCollection<ResultElement>>;

public record ResultElement(Guid ClassId);
