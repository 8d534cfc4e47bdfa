/*
 * Request carrying a language and the changed feature values to audit.
 */
using MediatR;

namespace Platform.Products.FacetClassifier.EntityChangesAudit.FeatureChangedList;

public sealed record Command(string LanguageId, IReadOnlyCollection<ChangedValue> ChangedValues) : IRequest;
