namespace Platform.Products.FacetClassifier.Storage.CutFeatures;

/// <summary>
/// Links a cut to a feature of the same language. IsInherited marks links copied from descendant
/// cuts.
/// </summary>
public class CutFeature
{
	public string LanguageId { get; set; }
	public string CutId { get; set; }
	public string FeatureId { get; set; }
	public bool IsInherited { get; set; }
}
