namespace Platform.Products.FacetClassifier.Contracts.ClassFacetSearches;

/// <summary>
/// A class facet search is identified by its class and language.
/// </summary>
public record Key(Guid ClassId, string LanguageId);
