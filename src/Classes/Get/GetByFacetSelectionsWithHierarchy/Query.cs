/*
 * Requests a page of classes that match one facet selection, sorted by creation date in ascending
 * order unless the caller asks for another sort.
 */
using System;
using Core.Contracts;
using MediatR;

namespace Platform.Products.FacetClassifier.Classes.Get.GetByFacetSelectionsWithHierarchy;

public record Query
	: IRequest<PageableReadOnlyCollection<ResultElement>>
	, IPageableRequest
	, ISortableRequest<SortType>
{
	public Guid FacetSelectionId { get; init; }

	public uint Page { get; set; }
	public uint PageCount { get; set; }
	/// <summary>
	/// These page-size limits are seen only through IPageableRequest: at least 1, at most 1000, and
	/// 10 by default.
	/// </summary>
	uint IPageableRequest.MinPageCount => 1;
	uint IPageableRequest.MaxPageCount => 1000;
	uint IPageableRequest.DefaultPageCount => 10;

	public SortType SortBy { get; set; } = SortType.CreatedDate;
	public SortDirectionType SortDirection { get; set; } = SortDirectionType.Asc;
}
