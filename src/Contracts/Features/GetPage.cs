using Core.Contracts;

namespace Platform.Products.FacetClassifier.Contracts.Features.GetPage;

/// <summary>
/// A null or blank LanguageId lists the features of every language.
/// </summary>
public record Query : IRequest<PageableReadOnlyCollection<Feature>>, IPageableRequest
{
	public string LanguageId { get; init; }

	public uint Page { get; set; }
	public uint PageCount { get; set; }
	uint IPageableRequest.MinPageCount => 1;
	uint IPageableRequest.MaxPageCount => 10_000;
	uint IPageableRequest.DefaultPageCount => 100;
}
