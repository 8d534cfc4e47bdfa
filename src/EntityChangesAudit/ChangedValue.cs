/*
 * Pairs a changed value, held as a string, with the kind of change made to it.
 */
namespace Platform.Products.FacetClassifier.EntityChangesAudit;

public record ChangedValue(
    string Value,
    ChangeType ChangeType);
