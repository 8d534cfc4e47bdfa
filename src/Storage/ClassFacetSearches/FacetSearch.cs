using Platform.Products.FacetClassifier.Storage.Classes;

namespace Platform.Products.FacetClassifier.Storage.ClassFacetSearches;

/// <summary>
/// A class's facet search definition in one language; keyed by ClassId and LanguageId.
/// </summary>
public class FacetSearch
{
	public Guid ClassId { get; set; }
	public Class Class { get; set; }
	public string LanguageId { get; set; }
	public DateTimeOffset CreatedAt { get; set; }
	public DateTimeOffset UpdatedAt { get; set; }
	public Definition Definition { get; set; }
}
