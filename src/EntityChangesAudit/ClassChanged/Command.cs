/*
 * MediatR request recording a change to one class in one language, with its old and new
 * Definition.
 */
using MediatR;
using Platform.Products.FacetClassifier.ClassFacetSearches;

namespace Platform.Products.FacetClassifier.EntityChangesAudit.ClassChanged;

public record Command(
    ChangeType ChangeType,
    Guid ClassId,
    string LanguageId,
    Definition OldDefinition,
    Definition NewDefinition) : IRequest;
