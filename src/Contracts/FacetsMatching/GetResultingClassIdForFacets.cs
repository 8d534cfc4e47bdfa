namespace Platform.Products.FacetClassifier.Contracts.FacetsMatching.GetResultingClassIdForFacets;

/// <summary>
/// The one class each facet ends up in, if any, with that class's parent chain.
/// </summary>
public record Query(
	string LocalityId,
	string LanguageId,
	IReadOnlyCollection<IdNameGtin> Facets,
	bool SkipPrediction) : IRequest<IReadOnlyCollection<ResultElement>>;

/// <summary>
/// Class is null when the facet's classes conflict or it has none.
/// </summary>
public record ResultElement(Guid Id, ResultElement.ClassInfo Class)
{
	/// <summary>
	/// ParentIdsChain starts with the nearest parent.
	/// </summary>
	public record ClassInfo(Guid Id, IReadOnlyCollection<Guid> ParentIdsChain);
}
