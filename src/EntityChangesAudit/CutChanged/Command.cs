/*
 * Request reporting one changed cut value with its change type and language.
 */
using MediatR;

namespace Platform.Products.FacetClassifier.EntityChangesAudit.CutChanged;

public record Command(
    ChangeType ChangeType,
    string LanguageId,
    string Value) : IRequest;
