/*
 * Domain view of a stored facet search. It is keyed by class id and language, and adds creation
 * and update times plus its definition. FromStorageEntity copies the timestamps unchanged and
 * converts the stored definition through Definition.FromStorageEntity.
 */
using Platform.Products.FacetClassifier.Contracts.ClassFacetSearches;

namespace Platform.Products.FacetClassifier.ClassFacetSearches
{
    public record FacetSearch : Key
    {
        public FacetSearch(Guid ClassId, string LanguageId, DateTimeOffset CreatedAt, DateTimeOffset UpdatedAt,
            Definition Definition) : base(ClassId, LanguageId)
        {
            // The key fields go to the Key base constructor, while these three properties are
            // assigned here, so a new property must be set explicitly.
            this.CreatedAt = CreatedAt;
            this.UpdatedAt = UpdatedAt;
            this.Definition = Definition;
        }

        public DateTimeOffset CreatedAt { get; init; }
        public DateTimeOffset UpdatedAt { get; init; }
        public Definition Definition { get; init; }

        internal static FacetSearch FromStorageEntity(Storage.ClassFacetSearches.FacetSearch facetSearch)
        {
            return new FacetSearch(facetSearch.ClassId, facetSearch.LanguageId, facetSearch.CreatedAt,
                facetSearch.UpdatedAt, Definition.FromStorageEntity(facetSearch.Definition));
        }
    }
}
