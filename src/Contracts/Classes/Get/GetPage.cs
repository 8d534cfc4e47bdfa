using Core.Contracts;

namespace Platform.Products.FacetClassifier.Contracts.Classes.Get.GetPage;

/// <summary>
/// Without NameContains only the children of ParentId are listed (the roots when it is null);
/// with it, classes at every level are searched.
/// </summary>
public record Query : IRequest<PageableReadOnlyCollection<Class>>, IPageableRequest, ISortableRequest<SortType>
{
	public IReadOnlyCollection<Guid> Ids { get; init; }
	public Guid? ParentId { get; init; }
	public string NameContains { get; init; }
	public string LocalityId { get; init; }

	public uint Page { get; set; }
	public uint PageCount { get; set; }
	uint IPageableRequest.MinPageCount => 1;
	uint IPageableRequest.MaxPageCount => 1_000;
	uint IPageableRequest.DefaultPageCount => 10;

	public SortType SortBy { get; set; }
	public SortDirectionType SortDirection { get; set; }
}

public enum SortType
{
	NoSort,
	CreatedAt,
	UpdatedAt
}
