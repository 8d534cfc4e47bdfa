namespace Platform.Products.FacetClassifier.Storage.CutFeatures;

/// <summary>
/// Two links are equal when language, cut and feature match; IsInherited is not compared.
/// </summary>
public sealed class CutFeatureEqualityComparer : IEqualityComparer<CutFeature>
{
	public bool Equals(CutFeature x, CutFeature y) =>
		ReferenceEquals(x, y)
		|| x is not null && y is not null
		&& x.LanguageId == y.LanguageId && x.CutId == y.CutId && x.FeatureId == y.FeatureId;

	public int GetHashCode(CutFeature obj) => HashCode.Combine(obj.LanguageId, obj.CutId, obj.FeatureId);
}
