/*
 * Replaces the definition of an existing facet search row found by class and language, then sends
 * two follow-up requests: one republishing created-or-updated events for that row and one auditing
 * the old and new definitions. The lock check, validation, load, change, save and follow-ups run
 * in that order.
 */
using Core.Exceptions;
using Core.Extensions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Platform.Products.FacetClassifier.Contracts.ClassFacetSearches;
using Platform.Products.FacetClassifier.Storage;
using Platform.Products.FacetClassifier.Storage.ClassFacetSearches;
using Platform.Products.FacetClassifier.ClassFacetSearches.PublishCreatedOrUpdatedEvent;
using Platform.Products.FacetClassifier.EntityChangesAudit.ClassChanged;
using ChangeType = Platform.Products.FacetClassifier.EntityChangesAudit.ChangeType;

namespace Platform.Products.FacetClassifier.ClassFacetSearches.Update;

/// <summary>
/// Deriving from Key lets the command be passed straight to WhereKey.
/// </summary>
public record Command(Guid ClassId, string LanguageId, Definition Definition) : Key(ClassId, LanguageId), IRequest
{
	public sealed class Validator : AbstractValidator<Command>
	{
		public Validator(FacetClassifierDbContext dbContext)
		{
			RuleFor(x => x.Definition).NotNull().WithMessage("missing");
		}
	}
}

public sealed class CommandHandler(IMediator mediator, FacetClassifierDbContext dbContext,
		RecalculationSnapshotLocker snapshotLocker)
	: AsyncRequestHandler<Command>
{
	protected override async Task Handle(Command request, CancellationToken cancellationToken)
	{
		// Checked before any read or write, so a locked snapshot rejects the update with nothing
		// changed.
		await snapshotLocker.ThrowIfLocked(cancellationToken);

		await new Command.Validator(dbContext).ValidateAndThrowAsync(request, cancellationToken);

		var theEntity = await dbContext.ClassFacetSearches.AsQueryable().WhereKey(request)
			.SingleOrDefaultAsync(cancellationToken);
		if (theEntity.IsNull())
			throw new NotFoundException();

		// Kept before being overwritten so the audit request can carry the previous definition.
		var oldValue = theEntity.Definition;

		theEntity.Definition = request.Definition.ToStorageEntity();
		theEntity.UpdatedAt = DateTimeOffset.UtcNow;

		// Saving first lets the publisher's fresh no-tracking query read the new definition; both
		// follow-ups then get CancellationToken.None, so cancelling the request does not stop them
		// once the change is stored.
		await dbContext.SaveChangesAsync(cancellationToken);

		// publish an event of creation / update
		await mediator.Send(new PublishCreatedOrUpdatedEvent.Command(theEntity.ClassId, theEntity.LanguageId),
			CancellationToken.None);

		// publish an event for entity change auditing
		await mediator.Send(new EntityChangesAudit.ClassChanged.Command(ChangeType.Update, theEntity.ClassId,
			theEntity.LanguageId, Definition.FromStorageEntity(oldValue), request.Definition), CancellationToken.None);
	}
}
