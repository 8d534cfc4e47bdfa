/*
 * Kinds of change whose names the audit handlers write to change_type.
 */
namespace Platform.Products.FacetClassifier.EntityChangesAudit;

public enum ChangeType
{
    Add,
    Update,
    Delete
}
