/*
 * Request carrying a batch of changed cut values for one language.
 */
using MediatR;

namespace Platform.Products.FacetClassifier.EntityChangesAudit.CutChangedList;

public record Command(
    string LanguageId,
    IReadOnlyCollection<ChangedValue> ChangedValues): IRequest;
