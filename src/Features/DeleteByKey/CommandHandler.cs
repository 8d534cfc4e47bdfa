/*
 * Deletes a single feature by its language id and id after confirming the recalculation snapshot
 * is not locked. It then records the deletion in the audit trail.
 */
using Core.Locking;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Platform.Products.FacetClassifier.EntityChangesAudit;

namespace Platform.Products.FacetClassifier.Features.DeleteByKey;

/// <seealso cref="Command"/>
public sealed class CommandHandler : AsyncRequestHandler<Command>
{
    /// <inheritdoc />
    public CommandHandler(IMediator mediator, Storage.FacetClassifierDbContext dbContext, RecalculationSnapshotLocker snapshotLocker)
    {
        _mediator = mediator;
        _dbContext = dbContext;
        _snapshotLocker = snapshotLocker;
    }

    /// <inheritdoc />
    protected override async Task Handle
        (
            Command request,
            CancellationToken cancellationToken
        )
    {
        await _snapshotLocker.ThrowIfLocked(cancellationToken);

        // The request itself is a Key, so it goes straight to WhereKey; no match raises
        // NotFoundException, and more than one match makes SingleOrDefaultAsync throw.
        var theEntity = await _dbContext
            .Features
            .AsQueryable()
            .WhereKey(request)
            .SingleOrDefaultAsync(cancellationToken)
          ?? throw new Core.Exceptions.NotFoundException();

        _dbContext.Features.Remove(theEntity);
        await _dbContext.SaveChangesAsync(cancellationToken);

        // The audit uses the values read from the stored entity, not the request, and
        // CancellationToken.None, so it is sent even if cancellation is requested after the
        // removal.
        await _mediator.Send
        (
            new EntityChangesAudit.FeatureChanged.Command
            (
                ChangeType.Delete,
                theEntity.LanguageId,
                theEntity.Id
            ),
            CancellationToken.None
        );
    }

    readonly IMediator _mediator;
    readonly Storage.FacetClassifierDbContext _dbContext;
    readonly RecalculationSnapshotLocker _snapshotLocker;
}
