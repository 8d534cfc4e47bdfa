/*
 * Turns a stored class into a read-only result, with its parent, children, features and brand
 * reduced to id-name pairs. The caller supplies the class type, a brand-name lookup and two
 * per-class count maps, one expert and one automatic. FromStorageEntity combines the private
 * helpers below, and null collections become empty arrays.
 */
using System.Collections.Immutable;
using Core.Contracts;
using Platform.Products.FacetClassifier.Storage.Classes;

namespace Platform.Products.FacetClassifier.Classes.Get.GetByFacetSelections;

public record ResultElement(
	Guid Id,
	DateTimeOffset CreatedAt,
	DateTimeOffset UpdatedAt,
	string Name,
	IdName? Parent,
	string LocalityId,
	IReadOnlyCollection<IdName<string>> Features,
	IdName? Brand,
	IReadOnlyCollection<IdName> Children,
	ClassType Type,
	uint FacetsCount,
	ResultElement.FacetsSelectionCount FacetsCountFromCurrentSelection
)
{
	internal static ResultElement FromStorageEntity(
		Storage.Classes.Class @class,
		IDictionary<Guid, string> brandNamesMap,
		ClassType type,
		IDictionary<Guid, long> expertClassCountMap,
		IDictionary<Guid, long> automaticClassCountMap
	) =>
		new(
			@class.Id,
			@class.CreatedAt,
			@class.UpdatedAt,
			@class.Name,

			CreateParent(@class.Parent),
			@class.LocalityId,
			CreateFeatures(@class.Features),
			CreateBrand(@class.BrandId, brandNamesMap),
			CreateChildren(@class.Children),

			type,
			@class.FacetsCount,

			new FacetsSelectionCount(
				GetFacetsCountFromCurrentSelection(@class.Id, expertClassCountMap),
				GetFacetsCountFromCurrentSelection(@class.Id, automaticClassCountMap)
			)
		);

	private static IdName? CreateParent(Storage.Classes.Class? parent) =>
		parent is null
			? null
			: new IdName
			{
				Id = parent.Id,
				Name = parent.Name
			};

	/// <summary>
	/// Each feature string serves as both the id and the name.
	/// </summary>
	private static IReadOnlyCollection<IdName<string>> CreateFeatures(string[]? features) =>
		features is null
			? ImmutableArray<IdName<string>>.Empty
			: features.Select
			(
				f => new IdName<string>
				{
					Id = f,
					Name = f
				}
			)
			.ToImmutableArray();

	private static IReadOnlyCollection<IdName> CreateChildren(IEnumerable<Storage.Classes.Class>? children) =>
		children is null
			? ImmutableArray<IdName>.Empty
			: children.Select
			(
				c => new IdName
				{
					Id = c.Id,
					Name = c.Name
				}
			)
			.ToImmutableArray();

	/// <summary>
	/// Every non-null brand id must be a key in brandNamesMap, since the indexer throws
	/// KeyNotFoundException for a missing key.
	/// </summary>
	private static IdName? CreateBrand(Guid? brandId, IDictionary<Guid, string> brandNamesMap) =>
		brandId is null ? null : new IdName
		{
			Id = brandId.Value,
			Name = brandNamesMap[brandId.Value]
		};

	/// <summary>
	/// A class absent from the map counts as zero. In an unchecked context the long-to-uint cast
	/// wraps values above uint range, so 4294967297 becomes 1.
	/// </summary>
	private static uint GetFacetsCountFromCurrentSelection(Guid id, IDictionary<Guid, long> classFacetsCountMap) =>
		classFacetsCountMap.TryGetValue(id, out var value) ? (uint)value : 0u;

	public record FacetsSelectionCount(
		uint Expert,
		uint Automatic
	);
}
