/*
 * Pairs the locality and language that a facet belongs to.
 */
namespace Platform.Products.FacetClassifier.Contracts.Facets;

public record Localization(string LocalityId, string LanguageId);
