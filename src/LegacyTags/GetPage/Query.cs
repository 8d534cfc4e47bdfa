/*
 * A MediatR request for one page of legacy tags in a single facet selection, with an optional name
 * filter and sorting. The page-size limits of 1 to 1,000, default 10, are explicit interface
 * members.
 */
#nullable enable
using MediatR;
using Platform.Products.FacetClassifier.Contracts;
using Core.Contracts;

namespace Platform.Products.FacetClassifier.LegacyTags.GetPage;

public record Query : IRequest<PageableReadOnlyCollection<ResultElement>>, IPageableRequest, ISortableRequest<SortType>, IWithFacetSelectionId
{
	public required Guid FacetSelectionId { get; init; }
	public string? NameContains { get; init; }
	public uint Page { get; set; } = 0;
	public uint PageCount { get; set; }
	/// <summary>
	/// Being explicit implementations, these bounds are only visible when the query is viewed as
	/// IPageableRequest.
	/// </summary>
	uint IPageableRequest.MinPageCount => 1;
	uint IPageableRequest.MaxPageCount => 1_000;
	uint IPageableRequest.DefaultPageCount => 10;
	public SortType SortBy { get; set; }
	public SortDirectionType SortDirection { get; set; }
}
