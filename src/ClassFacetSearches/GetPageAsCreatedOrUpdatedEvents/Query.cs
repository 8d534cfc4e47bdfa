using Core.Contracts;
using MediatR;

namespace Platform.Products.FacetClassifier.ClassFacetSearches.GetPageAsCreatedOrUpdatedEvents;

/// <inheritdoc cref="IPageableRequest"/>
public record Query : IPageableRequest, IRequest<PageableReadOnlyCollection<CreatedOrUpdatedEvent>>
{
	/// <summary>
	///     The identifier of the parent <see cref="Class" />, the cuts of which will be searched for.<br />
	///     If null, <see cref="Cut.ParentClassId" /> is not taken into account.
	/// </summary>
	public Guid? ParentClassId { get; init; }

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
