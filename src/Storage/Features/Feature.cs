using Platform.Products.FacetClassifier.Storage.CutFeatures;

namespace Platform.Products.FacetClassifier.Storage.Features;

/// <summary>
/// A feature of one language; its Id is its normalized name.
/// </summary>
public class Feature
{
	public string LanguageId { get; set; }
	public string Id { get; set; }
	public ICollection<CutFeature> CutFeatures { get; set; }
}
