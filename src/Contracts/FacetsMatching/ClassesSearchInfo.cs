namespace Platform.Products.FacetClassifier.Contracts.FacetsMatching;

/// <summary>
/// How the expert predictor found a facet's classes: by its GTIN, and how well each class fit.
/// </summary>
public record ClassesSearchInfo(GtinInfo GtinInfo, ClassSearchInfo FirstClass, ClassSearchInfo SecondClass);

public record GtinInfo(string Gtin, string GtinStatus, string ErrorMessage);

public record ClassSearchInfo(Guid ClassId, string SatisfactionType);
