/*
 * Creates a feature. It refuses while the recalculation snapshot is locked, validates the request,
 * normalizes it into a storage entity, and rejects a duplicate key. It then saves the entity and
 * sends an audit record of the addition, returning the normalized key.
 */
using Core.Locking;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Platform.Products.FacetClassifier.EntityChangesAudit;
using Platform.Products.FacetClassifier.EntityChangesAudit.FeatureChanged;
using Platform.Products.FacetClassifier.Storage.Features;

namespace Platform.Products.FacetClassifier.Features.Create;

/// <seealso cref="Command"/>
public sealed class CommandHandler : IRequestHandler<Command, Key>
{
    /// <inheritdoc />
    public CommandHandler(IMediator mediator, Storage.FacetClassifierDbContext dbContext, RecalculationSnapshotLocker snapshotLocker)
    {
        _mediator = mediator;
        _dbContext = dbContext;
        _snapshotLocker = snapshotLocker;
    }

    /// <inheritdoc />
    public async Task<Key> Handle(Command request, CancellationToken cancellationToken)
    {
        // The lock is checked before anything else, so a locked snapshot fails the call even for
        // input that would not pass validation.
        await _snapshotLocker.ThrowIfLocked(cancellationToken);

        await new Command.Validator().ValidateAndThrowAsync(request, cancellationToken);

        var storageEntity = request.ToStorageEntity();

        // The key is built from the normalized entity rather than the raw request, so the
        // duplicate check matches what would actually be stored.
        var key = new Key(storageEntity.LanguageId, storageEntity.Id);
        if (await _dbContext.Features.AsQueryable().WhereKey(key).AnyAsync(cancellationToken))
            throw new Core.Exceptions.NotValidException("duplicate");

        _dbContext.Features.Add(storageEntity);
        await _dbContext.SaveChangesAsync(cancellationToken);
        // The audit is sent only after a successful save, and with CancellationToken.None, so a
        // cancellation after the save cannot skip it.
        await _mediator.Send
        (
            new EntityChangesAudit.FeatureChanged.Command
            (
                ChangeType.Add,
                storageEntity.LanguageId,
                storageEntity.Id
            ),
            CancellationToken.None
        );

        return key;
    }

    readonly IMediator _mediator;
    readonly Storage.FacetClassifierDbContext _dbContext;
    readonly RecalculationSnapshotLocker _snapshotLocker;
}
