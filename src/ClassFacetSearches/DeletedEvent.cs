/*
 * Builds the notification published when a class facet search is deleted. It carries only the
 * locality, language and class id. The locality is read from the stored search's owning class, not
 * from the search itself.
 */
using MediatR;
using Platform.Products.FacetClassifier.ExpertPredictor.Contracts.Classes;
using Platform.Products.FacetClassifier.Storage.Classes;
using Platform.Products.FacetClassifier.Storage.ClassFacetSearches;

namespace Platform.Products.FacetClassifier.ClassFacetSearches;

public record DeletedEvent : FacetSearchDeletedEvent, INotification
{
    public DeletedEvent(string LocalityId, string LanguageId, Guid ClassId)
        : base(LocalityId, LanguageId, ClassId)
    {
    }


    internal static DeletedEvent FromStorageEntity(Storage.ClassFacetSearches.FacetSearch facetSearch)
    {
        return new DeletedEvent(facetSearch.Class.LocalityId, facetSearch.LanguageId, facetSearch.ClassId);
    }
}
