/*
 * Loads the facet search rows of one class, optionally limited to one language, with up to five
 * ancestor classes eagerly loaded, and publishes one created-or-updated notification per row.
 */
using Core.Exceptions;
using Core.Extensions;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Platform.Products.FacetClassifier.ClassFacetSearches.Update;
using Platform.Products.FacetClassifier.Storage;

namespace Platform.Products.FacetClassifier.ClassFacetSearches.PublishCreatedOrUpdatedEvent;

public record Command(Guid ClassId, string? LanguageId = null) : IRequest;

public sealed class CommandHandler(FacetClassifierDbContext dbContext, IMediator mediator)
	: AsyncRequestHandler<Command>
{
	protected override async Task Handle(Command request, CancellationToken cancellationToken)
	{
		var query = dbContext.ClassFacetSearches.AsNoTracking().AsQueryable()
			.Where(cfs => cfs.ClassId == request.ClassId)
			.GetQueryableWithIncludesForCreatedOrUpdatedEvent();

		// A language id narrows the set to that single row's language; otherwise every language of
		// the class is published.
		if (request.LanguageId.IsNotWhiteSpace())
			query = query.Where(cfs => cfs.LanguageId == request.LanguageId);

		var classFacetSearches = await query.ToListAsync(cancellationToken);
		// An empty result is an error, not a silent no-op.
		if (!classFacetSearches.Any())
			throw new NotFoundException();

		// Each publish is awaited before the next, so events go out one at a time in list order.
		foreach (var classFacetSearch in classFacetSearches)
			await mediator.Publish(CreatedOrUpdatedEvent.FromStorageEntity(classFacetSearch), cancellationToken);
	}
}
