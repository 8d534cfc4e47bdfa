/*
 * Domain record for a facet search definition, with mapping to and from the storage form and a
 * check for shared feature terms. ToStorageEntity and FromStorageEntity convert the words, cuts
 * and features queries group by group through the private helpers. The flags and Gtins are copied
 * as they are.
 */
using System.Collections.Immutable;
using System.Linq;

namespace Platform.Products.FacetClassifier.ClassFacetSearches
{
    public record Definition : Contracts.ClassFacetSearches.Definition
    {
        public Definition(bool IsExactFeatures, bool GtinsOnlyIfFacetHasOne, IReadOnlyCollection<Contracts.QueryGroup<string>> WordsQuery, IReadOnlyCollection<Contracts.QueryGroup<string>> CutsQuery, IReadOnlyCollection<Contracts.QueryGroup<string>> FeaturesQuery, IReadOnlyCollection<string> Gtins)
            : base(IsExactFeatures, GtinsOnlyIfFacetHasOne, WordsQuery, CutsQuery, FeaturesQuery, Gtins)
        {
        }

        /// <summary>
        /// Flattens every feature term from both definitions, ignoring IsExcluded, and returns true
        /// if any term appears in both. For example, terms {"a","b"} and {"b"} give true. If either
        /// side has no feature terms, the result is false. Comparison uses default string equality,
        /// so it is case-sensitive.
        /// </summary>
        public bool HasPossibleIntersectionWith(Definition other)
        {
            return FeaturesQuery.SelectMany(group => group.Query).Intersect(other.FeaturesQuery.SelectMany(group => group.Query)).Any();
        }

        internal Storage.ClassFacetSearches.Definition ToStorageEntity()
        {
            return new Storage.ClassFacetSearches.Definition(
                IsExactFeatures: IsExactFeatures,
                GtinsOnlyIfFacetHasOne: GtinsOnlyIfFacetHasOne,
                WordsQuery: ToStorageQueryGroups(WordsQuery),
                CutsQuery: ToStorageQueryGroups(CutsQuery),
                FeaturesQuery: ToStorageQueryGroups(FeaturesQuery),
                Gtins: Gtins);
        }

        internal static Definition FromStorageEntity(Storage.ClassFacetSearches.Definition definition)
        {
            return new Definition(
                IsExactFeatures: definition.IsExactFeatures,
                GtinsOnlyIfFacetHasOne: definition.GtinsOnlyIfFacetHasOne,
                WordsQuery: FromStorageQueryGroups(definition.WordsQuery),
                CutsQuery: FromStorageQueryGroups(definition.CutsQuery),
                FeaturesQuery: FromStorageQueryGroups(definition.FeaturesQuery),
                definition.Gtins);
        }

        /// <summary>
        /// A null Query is stored as an empty array, so stored groups never carry a null term list.
        /// </summary>
        private static Storage.QueryGroup ToStorageQueryGroup(Contracts.QueryGroup<string> queryGroup)
        {
            return new Storage.QueryGroup
            {
                IsExcluded = queryGroup.IsExcluded,
                Query = queryGroup.Query ?? ImmutableArray<string>.Empty
            };
        }

        private static IReadOnlyCollection<Storage.QueryGroup> ToStorageQueryGroups(
            IReadOnlyCollection<Contracts.QueryGroup<string>> queryGroups)
        {
            return queryGroups.Select(ToStorageQueryGroup).ToImmutableArray();
        }

        /// <summary>
        /// The stored Query and IsExcluded are passed through without substitution, unlike
        /// GetDefinitionFromStored in CreatedOrUpdatedEvent, which maps a null IsExcluded to false.
        /// </summary>
        private static Contracts.QueryGroup<string> FromStorageQueryGroup(Storage.QueryGroup queryGroup)
        {
            return new Contracts.QueryGroup<string>(queryGroup.IsExcluded, queryGroup.Query);
        }

        private static IReadOnlyCollection<Contracts.QueryGroup<string>> FromStorageQueryGroups(
            IReadOnlyCollection<Storage.QueryGroup> queryGroups)
        {
            return queryGroups.Select(FromStorageQueryGroup).ToImmutableArray();
        }
    }
}
