/*
 * Deletes one class facet search by its key. After the recalculation snapshot lock check, it loads
 * the entity together with its class and throws not found if there is none. It then removes and
 * saves the entity, publishes a deleted event built from it, and sends a Delete audit entry that
 * carries the removed definition.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Platform.Products.FacetClassifier.EntityChangesAudit;
using Platform.Products.FacetClassifier.Storage;

namespace Platform.Products.FacetClassifier.ClassFacetSearches.DeleteByKey;

public sealed class CommandHandler : AsyncRequestHandler<Command>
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

	protected override async Task Handle(Command request, CancellationToken cancellationToken)
	{
		await _snapshotLocker.ThrowIfLocked(cancellationToken);

		// SingleOrDefaultAsync throws if more than one row matches the key, and returns null when
		// no row matches.
		var theEntity = await _dbContext.ClassFacetSearches
			.AsQueryable()
			.WhereKey(request)
			.Include(x => x.Class)
			.SingleOrDefaultAsync(cancellationToken);

		if (theEntity is null)
		{
			throw new Core.Exceptions.NotFoundException();
		}

		_dbContext.ClassFacetSearches.Remove(theEntity);

		await _dbContext.SaveChangesAsync(cancellationToken);

		// Both notifications use CancellationToken.None, so they are still sent after the delete
		// has been committed.
		await _mediator.Publish(DeletedEvent.FromStorageEntity(theEntity), CancellationToken.None);

		await _mediator.Send(
			new EntityChangesAudit.ClassChanged.Command(
				ChangeType.Delete,
				theEntity.ClassId,
				theEntity.LanguageId,
				null,
				Definition.FromStorageEntity(theEntity.Definition)),
			CancellationToken.None);
	}
}
