/*
 * Handles a selection-changed event by rebuilding that selection's warehouse tables through seven
 * recreate commands sent in a fixed order, and records progress in the selection's stored status.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Platform.Products.FacetClassifier.Storage;
using Platform.Products.FacetClassifier.Storage.FacetSelections;

namespace Platform.Products.FacetClassifier.FacetSelections.Changes.Recalculation;

/// <summary>
/// Rebuilds the selection's warehouse tables under its lock: InProcess while they are rebuilt,
/// Ready after. Each table is built from the ones before it.
/// </summary>
public sealed class EventHandler : INotificationHandler<Event>
{
    private readonly FacetClassifierDbContext _dbContext;
    private readonly IMediator _mediator;
    private readonly Locker _locker;

    public EventHandler(FacetClassifierDbContext dbContext, IMediator mediator, Locker locker)
    {
        _dbContext = dbContext;
        _mediator = mediator;
        _locker = locker;
    }

    public async Task Handle(Event notification, CancellationToken cancellationToken)
    {
        // The lock is held until the method returns, covering both status saves and every rebuild
        // step.
        using var _ = await _locker.TryLock(notification.Id, cancellationToken);

        // SingleAsync throws when no selection has the event's id.
        var theSelection = await _dbContext.FacetSelections
            .AsQueryable()
            .SingleAsync(fs => fs.Id == notification.Id, cancellationToken);

        theSelection.Status = Status.InProcess;
        // Saved before the rebuild starts, so other readers see InProcess while the tables are
        // being replaced.
        await _dbContext.SaveChangesAsync(cancellationToken);

        var id = theSelection.Id;
        var definition = theSelection.Definition;
        // Facets come first because later steps read facet_selection_{id}_facets, as the
        // excluded-features query does. Nothing here catches errors, so a failing step leaves the
        // status InProcess.
        await _mediator.Send(new RecreateFacetsInBq.Command(id, definition.Filters, definition.Features, theSelection.ParentId), cancellationToken);
        await _mediator.Send(new RecreateExcludedFeaturesInBq.Command(id, definition.Features.Active), cancellationToken);
        await _mediator.Send(new RecreateWordsInBq.Command(id), cancellationToken);
        await _mediator.Send(new RecreateFeaturesInBq.Command(id), cancellationToken);
        await _mediator.Send(new RecreateWordsIsExactFeatureInBq.Command(id), cancellationToken);
        await _mediator.Send(new RecreateLegacyBrandsInBq.Command(id), cancellationToken);
        await _mediator.Send(new RecreateLegacyTagsInBq.Command(id), cancellationToken);

        theSelection.Status = Status.Ready;
        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
