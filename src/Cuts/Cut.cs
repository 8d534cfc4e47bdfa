/*
 * Maps a stored cut to a Cut record keyed by language and id, with the id also used as its name.
 */
using System.Collections.Immutable;
using Core.Contracts;
using Platform.Products.FacetClassifier.Storage;
using Platform.Products.FacetClassifier.Storage.Cuts;

namespace Platform.Products.FacetClassifier.Cuts;

public record Cut(string LanguageId, string Id, string Name, IReadOnlyCollection<IdName<string>> Features)
    : Key(LanguageId, Id)
{
    internal static Cut FromStorageEntity(Storage.Cuts.Cut cut)
    {
        return new Cut(
            cut.LanguageId,
            cut.Id,
            cut.Id,
            cut.CutFeatures?.Select(cf => new IdName<string> {Id = cf.FeatureId, Name = cf.FeatureId }).ToImmutableArray() ?? ImmutableArray<IdName<string>>.Empty
        );
    }
}
