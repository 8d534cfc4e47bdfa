/*
 * Creates a class facet search. It refuses while the recalculation snapshot is locked, validates
 * the command against the database, then inserts and saves the entity. After that it sends a
 * created-or-updated event and an Add audit entry, and returns the command itself as the new key.
 * The two follow-up sends use CancellationToken.None, so cancelling the request cannot stop them
 * once the row is saved.
 */
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Platform.Products.FacetClassifier.EntityChangesAudit;
using Platform.Products.FacetClassifier.Storage;

namespace Platform.Products.FacetClassifier.ClassFacetSearches.Create;

public sealed class CommandHandler : IRequestHandler<Command, Contracts.ClassFacetSearches.Key>
{
	private readonly IMediator _mediator;
	private readonly FacetClassifierDbContext _dbContext;
	private readonly RecalculationSnapshotLocker _snapshotLocker;

	public CommandHandler(IMediator mediator, FacetClassifierDbContext dbContext, RecalculationSnapshotLocker snapshotLocker)
	{
		_mediator = mediator;
		_dbContext = dbContext;
		_snapshotLocker = snapshotLocker;
	}

	public async Task<Contracts.ClassFacetSearches.Key> Handle(Command request, CancellationToken cancellationToken)
	{
		// The lock check comes before validation, so a locked snapshot fails the request before
		// any validation query runs.
		await _snapshotLocker.ThrowIfLocked(cancellationToken);
		await new Command.Validator(_dbContext).ValidateAndThrowAsync(request, cancellationToken);

		var theEntity = request.ToStorageEntity();

		await _dbContext.ClassFacetSearches.AddAsync(theEntity, cancellationToken);

		await _dbContext.SaveChangesAsync(cancellationToken);

		await _mediator.Send(
			new PublishCreatedOrUpdatedEvent.Command(theEntity.ClassId, theEntity.LanguageId),
			CancellationToken.None);

		await _mediator.Send(
			new EntityChangesAudit.ClassChanged.Command(
				ChangeType.Add,
				theEntity.ClassId,
				theEntity.LanguageId,
				null,
				request.Definition),
			CancellationToken.None);

		return request;
	}
}
