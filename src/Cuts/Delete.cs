/*
 * Defines the MediatR notification raised for a deleted cut, built from a stored cut's language
 * and id, plus a language-and-id key record and a query filter that matches stored cuts by that
 * key.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Platform.Products.FacetClassifier.ExpertPredictor.Contracts.CutsAndFeatures;
using Platform.Products.FacetClassifier.Storage;
using Platform.Products.FacetClassifier.Storage.Cuts;

namespace Platform.Products.FacetClassifier.Cuts
{
    public record DeletedEvent(string LanguageId, string Cut)
        : CutDeletedEvent(LanguageId, Cut), INotification
    {
        internal static DeletedEvent FromStorageEntity(Storage.Cuts.Cut cut)
            => new DeletedEvent(cut.LanguageId, cut.Id);
    }

    public record Key(string LanguageId, string Id);

    internal static class QueryableExtensions
    {
        public static IQueryable<Storage.Cuts.Cut> WhereKey(this IQueryable<Storage.Cuts.Cut> queryable, Key key)
        {
            // Both parts are trimmed and lower-cased, so a key of " EN " and "Abc" matches only
            // rows stored as "en" and "abc".
            var languageId = key.LanguageId.Trim().ToLowerInvariant();
            var id = key.Id.Trim().ToLowerInvariant();
            return queryable.Where(f => f.LanguageId == languageId && f.Id == id);
        }
    }
}
