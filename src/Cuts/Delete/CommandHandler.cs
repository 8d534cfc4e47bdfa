/*
 * Deletes a cut. It calls the snapshot locker, loads the cut with its cut-feature rows and throws
 * NotFoundException when no cut matches. It then removes and saves the cut, asks for unlinked
 * features to be deleted, publishes a deleted event and sends audit records for the cut and its
 * features.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Platform.Products.FacetClassifier.EntityChangesAudit;
using Platform.Products.FacetClassifier.EntityChangesAudit.CutChanged;
using Platform.Products.FacetClassifier.EntityChangesAudit.FeatureChangedList;
using Core.Exceptions;
using Platform.Products.FacetClassifier.Features.DeleteAllNotLinked;
using Platform.Products.FacetClassifier.Storage;

namespace Platform.Products.FacetClassifier.Cuts.Delete;

public sealed class CommandHandler : AsyncRequestHandler<Command>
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

    protected override async Task Handle(Command request, CancellationToken cancellationToken)
    {
        await _snapshotLocker.ThrowIfLocked(cancellationToken);

        // The command derives from Key, so it is passed straight to WhereKey. CutFeatures are
        // included so that the feature ids are still in memory for the audit after removal.
        var theEntity = await _dbContext.Cuts
            .AsQueryable()
            .WhereKey(request)
            .Include(c => c.CutFeatures)
            .SingleOrDefaultAsync(cancellationToken);

        if (theEntity is null)
        {
            throw new NotFoundException();
        }

        _dbContext.Cuts.Remove(theEntity);
        await _dbContext.SaveChangesAsync(cancellationToken);

        // Sent after the save, so features that this cut alone linked no longer have a link.
        await _mediator.Send(new Platform.Products.FacetClassifier.Features.DeleteAllNotLinked.Command());

        await _mediator.Publish(DeletedEvent.FromStorageEntity(theEntity));

        await _mediator.Send(new Platform.Products.FacetClassifier.EntityChangesAudit.CutChanged.Command(
            ChangeType.Delete,
            theEntity.LanguageId,
            theEntity.Id));

        await _mediator.Send(new Platform.Products.FacetClassifier.EntityChangesAudit.FeatureChangedList.Command(
            request.LanguageId,
            (theEntity.CutFeatures ?? new List<Storage.CutFeatures.CutFeature>()).Select(x => x.FeatureId).Distinct()
                .Select(x => new ChangedValue(x, ChangeType.Delete)).ToArray()));
    }
}
