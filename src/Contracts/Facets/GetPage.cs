using Core.Contracts;

namespace Platform.Products.FacetClassifier.Contracts.Facets.GetPage;

/// <summary>
/// Reads the warehouse (the selection's facets, or facets_top without FacetSelectionId) unless
/// UseRegularStorage, which reads only the facets with the given Ids. UseDynamicMarkup computes
/// markup and classes afresh.
/// </summary>
public record Query : IRequest<PageableReadOnlyCollection<Facet>>, IPageableRequest, ISortableRequest<SortType>
{
	public Guid? FacetSelectionId { get; init; }
	public string LocalityId { get; init; }
	public string LanguageId { get; init; }
	public string NameContains { get; init; }
	/// <summary>Guid.Empty asks for facets without a brand.</summary>
	public Guid? BrandId { get; init; }
	/// <summary>Guid.Empty asks for facets without tags.</summary>
	public Guid? TagId { get; init; }
	public bool OnlyWithConflicts { get; init; }
	public IReadOnlyCollection<Guid> Ids { get; init; }
	public bool UseRegularStorage { get; init; }
	public bool UseDynamicMarkup { get; init; }

	public uint Page { get; set; }
	public uint PageCount { get; set; }
	uint IPageableRequest.MinPageCount => 1;
	uint IPageableRequest.MaxPageCount => 1_000;
	uint IPageableRequest.DefaultPageCount => 10;

	public SortType SortBy { get; set; }
	public SortDirectionType SortDirection { get; set; }
}
