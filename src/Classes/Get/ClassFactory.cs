/*
 * Builds the contract view of a stored class from the stored entity, plus a parent, a page of
 * children and a brand-name map that the caller supplies. Each feature string becomes an id-name
 * pair that uses the string as both id and name, and a null feature array becomes an empty
 * collection. The brand is included only when the class has a brand id that is found in the map;
 * otherwise it is null.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using Core.Contracts;
using Platform.Products.FacetClassifier.Contracts.Classes.Get;
using Platform.Products.FacetClassifier.Storage.Classes;
using Class = Platform.Products.FacetClassifier.Contracts.Classes.Get.Class;
using StoredClass = Platform.Products.FacetClassifier.Storage.Classes.Class;

namespace Platform.Products.FacetClassifier.Classes.Get;

public static class ClassFactory
{
	internal static Class FromStorageEntity(
		StoredClass @class,
		IdName parent,
		PageableReadOnlyCollection<Class> children,
		IDictionary<Guid, string> brandNamesMap)
	{
		return new Class(
			@class.Id,
			@class.CreatedAt,
			@class.UpdatedAt,
			@class.Name,
			@class.LocalityId,
			parent,
			CreateFeatures(@class.Features),
			CreateBrand(@class.BrandId, brandNamesMap),
			children,
			@class.FacetsCount);
	}

	private static IReadOnlyCollection<IdName<string>> CreateFeatures(string[]? features)
	{
		if (features is null)
		{
			return ImmutableArray<IdName<string>>.Empty;
		}

		return features
			.Select(f => new IdName<string> { Id = f, Name = f })
			.ToImmutableArray();
	}

	private static IdName? CreateBrand(Guid? brandId, IDictionary<Guid, string> brandNamesMap)
	{
		if (brandId.HasValue && brandNamesMap.TryGetValue(brandId.Value, out var brandName))
		{
			return new IdName { Id = brandId.Value, Name = brandName };
		}

		return null;
	}
}
