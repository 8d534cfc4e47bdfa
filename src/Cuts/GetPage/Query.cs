/*
 * A MediatR request for one page of cuts, optionally limited to a language; the page size is
 * bounded to 1–10,000 and defaults to 100.
 */
using Core.Contracts;
using MediatR;

namespace Platform.Products.FacetClassifier.Cuts.GetPage;

/// <inheritdoc cref="IPageableRequest"/>
public record Query : IPageableRequest, IRequest<PageableReadOnlyCollection<Cut>>
{
	/// <summary>
	/// Null or blank means no language filter.
	/// </summary>
	public string? LanguageId { get; init; }

	/// <inheritdoc />
	public uint Page { get; set; }

	/// <inheritdoc />
	public uint PageCount { get; set; }

	/// <inheritdoc />
	uint IPageableRequest.MinPageCount => 1;

	/// <inheritdoc />
	uint IPageableRequest.MaxPageCount => 10_000;

	/// <inheritdoc />
	uint IPageableRequest.DefaultPageCount => 100;
}
