/*
 * Builds a MediatR notification from a stored cut, carrying the cut's language, its id as Cut and
 * the ids of its features.
 */
using System.Collections.Immutable;
using MediatR;
using Platform.Products.FacetClassifier.ExpertPredictor.Contracts.CutsAndFeatures;
using Platform.Products.FacetClassifier.Storage;
using Platform.Products.FacetClassifier.Storage.Cuts;

namespace Platform.Products.FacetClassifier.Cuts;

public record CreatedOrUpdatedEvent(string LanguageId, string Cut, IReadOnlyCollection<string> Features)
    : CutCreatedOrUpdatedEvent(LanguageId, Cut, Features), INotification
{
    internal static CreatedOrUpdatedEvent FromStorageEntity(Storage.Cuts.Cut cut)
    {
        return new CreatedOrUpdatedEvent(
            cut.LanguageId,
            cut.Id,
            cut.CutFeatures?.Select(c => c.FeatureId).ToImmutableArray() ??
            ImmutableArray<string>.Empty);
    }
}
