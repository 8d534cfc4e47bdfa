/*
 * Asks for one audit row per changed feature of a class.
 */
using MediatR;

namespace Platform.Products.FacetClassifier.EntityChangesAudit.ToBigQuery.Features;

public sealed record Command(Guid? ClassId, string LanguageId, IReadOnlyCollection<ChangedValue> Features) : IRequest;
