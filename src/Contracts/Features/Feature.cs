/*
 * A feature term identified by its id within one language.
 */
namespace Platform.Products.FacetClassifier.Contracts.Features;

public record Feature(string LanguageId, string Id);
