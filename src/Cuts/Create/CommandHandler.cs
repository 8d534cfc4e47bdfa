/*
 * Creates a cut. It first calls the snapshot locker, then validates, maps the request to a stored
 * cut and rejects a key that already exists. It saves the cut with its cut-feature rows, publishes
 * a created-or-updated event, and sends audit records for the cut and for each feature.
 */
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Platform.Products.FacetClassifier.EntityChangesAudit;
using Platform.Products.FacetClassifier.EntityChangesAudit.CutChanged;
using Platform.Products.FacetClassifier.EntityChangesAudit.FeatureChangedList;
using Core.Exceptions;
using Platform.Products.FacetClassifier.Storage;

namespace Platform.Products.FacetClassifier.Cuts.Create;

public sealed class CommandHandler : IRequestHandler<Command, Key>
{
    private readonly IMediator _mediator;
    private readonly FacetClassifierDbContext _dbContext;
    private readonly RecalculationSnapshotLocker _snapshotLocker;

    public CommandHandler(
        IMediator mediator,
        FacetClassifierDbContext dbContext,
        RecalculationSnapshotLocker snapshotLocker)
    {
        _mediator = mediator;
        _dbContext = dbContext;
        _snapshotLocker = snapshotLocker;
    }

    public async Task<Key> Handle(Command request, CancellationToken cancellationToken)
    {
        await _snapshotLocker.ThrowIfLocked(cancellationToken);
        
        // Validation comes after the lock check and before mapping, because ToStorageEntity needs
        // non-null, trimmable values.
        await new Command.Validator().ValidateAndThrowAsync(request, cancellationToken);

        var storageEntity = request.ToStorageEntity();

        // The key is built from the normalized entity, so the duplicate check matches the stored
        // form and ignores case and surrounding spaces.
        var key = new Key(storageEntity.LanguageId, storageEntity.Id);
        
        if (await _dbContext.Cuts.AsQueryable().WhereKey(key).AnyAsync(cancellationToken))
        {
            throw new NotValidException("duplicate");
        }

        _dbContext.Add(storageEntity);

        await _dbContext.SaveChangesAsync(cancellationToken);

        // Publishing and auditing run only after SaveChangesAsync has returned.
        await _mediator.Publish(CreatedOrUpdatedEvent.FromStorageEntity(storageEntity));

        await _mediator.Send(new Platform.Products.FacetClassifier.EntityChangesAudit.CutChanged.Command(
            ChangeType.Add,
            request.LanguageId,
            request.Name));

        await _mediator.Send(new Platform.Products.FacetClassifier.EntityChangesAudit.FeatureChangedList.Command(
            request.LanguageId,
            request.Features
                .Select(x => new ChangedValue(x.Id, ChangeType.Add)).ToArray()));

        return key;
    }
}
