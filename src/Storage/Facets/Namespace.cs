// Declares the namespace that ClassFacetSearches.GetPageAsCreatedOrUpdatedEvents imports; it holds no type.
namespace Platform.Products.FacetClassifier.Storage.Facets
{
}
