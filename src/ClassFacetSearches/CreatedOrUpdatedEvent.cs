/*
 * Builds the notification published when a class facet search is created or updated, from a stored
 * facet search and its class hierarchy. FromStorageEntity takes the locality from the owning class
 * and copies the language and class id. It converts the stored definition with
 * GetDefinitionFromStored, then repeats that conversion for each ancestor's same-language
 * definition.
 */
using MediatR;
using Platform.Products.FacetClassifier.Classes;
using Platform.Products.FacetClassifier.ExpertPredictor.Contracts.Classes;
using Platform.Products.FacetClassifier.Storage.Classes;
using Platform.Products.FacetClassifier.Storage.ClassFacetSearches;
using System.Collections.Immutable;
using System.Linq;

namespace Platform.Products.FacetClassifier.ClassFacetSearches
{
    public record CreatedOrUpdatedEvent : FacetSearchCreatedOrUpdatedEvent, INotification
    {
        public CreatedOrUpdatedEvent(
            string LocalityId,
            string LanguageId,
            Guid ClassId,
            ExpertPredictor.Contracts.Classes.Definition Definition,
            ICollection<Guid> ParentIdsChain,
            ICollection<ExpertPredictor.Contracts.Classes.Definition> ParentDefinitions)
            : base(LocalityId, LanguageId, ClassId, Definition, ParentIdsChain, ParentDefinitions)
        {
        }


        internal static CreatedOrUpdatedEvent FromStorageEntity(Storage.ClassFacetSearches.FacetSearch facetSearch)
        {
            // The parent ids chain and the parent definitions are gathered separately, so the two
            // lists can differ in length when an ancestor has no definition.
            return new CreatedOrUpdatedEvent(
                facetSearch.Class.LocalityId,
                facetSearch.LanguageId,
                facetSearch.ClassId,
                GetDefinitionFromStored(facetSearch.Definition),
                facetSearch.Class.EnumerateParentIdsChain().ToImmutableArray(),
                facetSearch.Class.EnumerateClassWithParents()
                    .Skip(1)
                    .Select(classWithParent => classWithParent.FacetSearches?
                        .Where(fs => fs.LanguageId == facetSearch.LanguageId)
                        .SingleOrDefault()?.Definition)
                    .Where(definition => definition != null)
                    .Select(definition => definition!)
                    .Select(GetDefinitionFromStored)
                    .ToImmutableArray());
        }

        /// <summary>
        /// Maps all three query collections the same way: each group's terms become an immutable
        /// array, and a null IsExcluded becomes false. Gtins are passed through unconverted.
        /// </summary>
        private static ExpertPredictor.Contracts.Classes.Definition GetDefinitionFromStored(
            Storage.ClassFacetSearches.Definition storedDefinition)
        {
            return new ExpertPredictor.Contracts.Classes.Definition(
                IsExactFeatures: storedDefinition.IsExactFeatures,
                GtinsOnlyIfFacetHasOne: storedDefinition.GtinsOnlyIfFacetHasOne,
                WordsQuery: new QueryGroupCollection(storedDefinition.WordsQuery
                    .Select(group => new ExpertPredictor.Contracts.Classes.QueryGroup(Query: group.Query.ToImmutableArray(), IsExcluded: group.IsExcluded ?? false))
                    .ToImmutableArray()),
                CutsQuery: new QueryGroupCollection(storedDefinition.CutsQuery
                    .Select(group => new ExpertPredictor.Contracts.Classes.QueryGroup(Query: group.Query.ToImmutableArray(), IsExcluded: group.IsExcluded ?? false))
                    .ToImmutableArray()),
                FeaturesQuery: new QueryGroupCollection(storedDefinition.FeaturesQuery
                    .Select(group => new ExpertPredictor.Contracts.Classes.QueryGroup(Query: group.Query.ToImmutableArray(), IsExcluded: group.IsExcluded ?? false))
                    .ToImmutableArray()),
                storedDefinition.Gtins);
        }
    }
}
