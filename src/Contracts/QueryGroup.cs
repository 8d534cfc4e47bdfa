namespace Platform.Products.FacetClassifier.Contracts;

/// <summary>
/// Terms of one query group. An excluded group (IsExcluded true) rules its terms out; null counts
/// as false.
/// </summary>
public record QueryGroup<T>(bool? IsExcluded, IReadOnlyCollection<T> Query);
