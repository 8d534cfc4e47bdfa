/*
 * Request reporting one changed feature value with its change type and language.
 */
using MediatR;

namespace Platform.Products.FacetClassifier.EntityChangesAudit.FeatureChanged;

public record Command(
    ChangeType ChangeType,
    string LanguageId,
    string Value) : IRequest;
