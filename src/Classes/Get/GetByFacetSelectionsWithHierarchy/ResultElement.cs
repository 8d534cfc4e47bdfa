/*
 * Maps a stored class entity into an immutable response record that nests its already-built
 * children, resolves its parent reference and brand name, and attaches facet counts for the
 * current selection. The caller supplies the children, the brand-name lookup and both count maps
 * beforehand, and the mapping itself does no storage lookups.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Core.Contracts;
using Class = Platform.Products.FacetClassifier.Storage.Classes.Class;

namespace Platform.Products.FacetClassifier.Classes.Get.GetByFacetSelectionsWithHierarchy;

public record ResultElement(
   Guid Id,
   DateTimeOffset CreatedAt,
   DateTimeOffset UpdatedAt,
   string Name,
   IdName? Parent,
   string LocalityId,
   IReadOnlyCollection<IdName<string>> Features,
   IdName? Brand,
   PageableReadOnlyCollection<ResultElement> Children,
   ClassType Type,
   uint FacetsCount,
   ResultElement.FacetsSelectionCount FacetsCountFromCurrentSelection)
{
   /// <summary>
   /// Counts for this class taken from the expert and automatic selection maps; a class missing
   /// from a map gets 0.
   /// </summary>
   public record FacetsSelectionCount(uint Expert, uint Automatic);


   /// <summary>
   /// Children arrive already mapped, so a caller builds the tree bottom-up, mapping each class's
   /// children before the class itself.
   /// </summary>
   internal static ResultElement FromStorageEntity(
      Class @class,
      IDictionary<Guid, string> brandNamesMap,
      ClassType type,
      PageableReadOnlyCollection<ResultElement> children,
      IDictionary<Guid, long> expertClassCountMap,
      IDictionary<Guid, long> automaticClassCountMap)
   {
      return new ResultElement(
         @class.Id,
         @class.CreatedAt,
         @class.UpdatedAt,
         @class.Name,
         CreateParent(@class.Parent),
         @class.LocalityId,
         CreateFeatures(@class.Features),
         CreateBrand(@class.BrandId, brandNamesMap),
         children,
         type,
         @class.FacetsCount,
         new FacetsSelectionCount(
            GetFacetsCountFromCurrentSelection(@class.Id, expertClassCountMap),
            GetFacetsCountFromCurrentSelection(@class.Id, automaticClassCountMap)));
   }

   private static IdName? CreateParent(Class? parent) =>
      parent is not null
         ? new IdName { Id = parent.Id, Name = parent.Name }
         : null;

   /// <summary>
   /// Each feature string becomes both Id and Name; a null array yields an empty collection, never
   /// null.
   /// </summary>
   private static IReadOnlyCollection<IdName<string>> CreateFeatures(string[]? features) =>
      features?.Select(f => new IdName<string> { Id = f, Name = f }).ToImmutableArray() ??
      ImmutableArray<IdName<string>>.Empty;

   private static IdName? CreateBrand(Guid? brandId, IDictionary<Guid, string> brandNamesMap)
   {
      if (brandId is null) return null;

      // A brand id missing from the map yields no brand instead of an error, so an unresolved
      // brand looks the same as having no brand.
      return brandNamesMap.TryGetValue(brandId.Value, out var brandName)
         ? new IdName { Id = brandId.Value, Name = brandName }
         : null;
   }

   private static uint GetFacetsCountFromCurrentSelection(Guid id, IDictionary<Guid, long> classFacetsCountMap) =>
      classFacetsCountMap.TryGetValue(id, out var facetsCountForCurrentSelection)
         ? (uint)facetsCountForCurrentSelection
         : 0;
}
