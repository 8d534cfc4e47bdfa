using Platform.Products.FacetClassifier.Storage.CutFeatures;

namespace Platform.Products.FacetClassifier.Storage.Cuts;

/// <summary>
/// A cut of one language; its Id is its normalized name.
/// </summary>
public class Cut
{
	public string LanguageId { get; set; }
	public string Id { get; set; }
	public ICollection<CutFeature> CutFeatures { get; set; }
}
