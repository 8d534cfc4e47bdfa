/*
 * Requests a page of class suggestions by name, which can be limited to one locality, with a page
 * size of 1 to 100 and 5 by default.
 */
using Core.Contracts;
using MediatR;
using Platform.Products.FacetClassifier.Storage.Classes;

namespace Platform.Products.FacetClassifier.Classes.Get.GetSuggestionsPage;

public record Query
	: IRequest<PageableReadOnlyCollection<ResultElement>>, IPageableRequest
{
	public string Name { get; init; }
	public string LocalityId { get; init; }
	public uint Page { get; set; }
	public uint PageCount { get; set; }
	uint IPageableRequest.MinPageCount => 1;
	uint IPageableRequest.MaxPageCount => 100;
	uint IPageableRequest.DefaultPageCount => 5;
}
