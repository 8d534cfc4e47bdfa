/*
 * A node of the class tree: ParentId and Parent point up, Children point down, and FacetSearches
 * holds the class's search definitions, one per language.
 */
using Platform.Products.FacetClassifier.Storage.ClassFacetSearches;

namespace Platform.Products.FacetClassifier.Storage.Classes;

/// <summary>
/// A class of products in the hierarchy; table "class".
/// </summary>
public class Class
{
	public Guid Id { get; set; }
	public string Name { get; set; }
	public string LocalityId { get; set; }
	public Guid? ParentId { get; set; }
	public Class Parent { get; set; }
	public ICollection<Class> Children { get; set; }
	public Guid? BrandId { get; set; }
	public string[] Features { get; set; }
	public string[] Cuts { get; set; }
	/// <summary>
	/// Stored in a bigint column, because the db context converts it to long.
	/// </summary>
	public uint FacetsCount { get; set; }
	public DateTimeOffset CreatedAt { get; set; }
	public DateTimeOffset UpdatedAt { get; set; }
	public ICollection<FacetSearch> FacetSearches { get; set; }
}
