/*
 * Responds to a bind or unbind notification by recalculating the class's features, applying the
 * change in BigQuery and recording the selection's new status. It loads the selection first, then
 * sends the feature recalculation, then the BigQuery command that matches the binding type. The
 * status change is saved in one final SaveChangesAsync, so a type other than Bind or Unbind only
 * triggers the recalculation and an empty save.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Platform.Products.FacetClassifier.Storage;

namespace Platform.Products.FacetClassifier.Classes.FacetSelectionBinding.FeaturesRecalculation.SelectionsChanged;

public sealed class EventHandler : INotificationHandler<Event>
{
    private readonly FacetClassifierDbContext _dbContext;
    private readonly IMediator                _mediator;

    public EventHandler(FacetClassifierDbContext dbContext, IMediator mediator)
    {
        _dbContext = dbContext;
        _mediator  = mediator;
    }

    public async Task Handle(Event notification, CancellationToken cancellationToken)
    {
        // SingleAsync throws unless exactly one selection has this id, so a missing selection
        // stops the handler before any command is sent.
        Storage.FacetSelections.Selection theSelection =
            await _dbContext.FacetSelections
                            .AsQueryable()
                            .SingleAsync(fs => fs.Id == notification.FacetSelectionId, cancellationToken);

        await _mediator.Send(new RecalculateFeatures.Command(notification.ClassId), cancellationToken);

        if (notification.Type == ChangedEvent.BindingType.Bind)
        {
            await _mediator.Send(new SetExpertClassToBq.Command(notification.FacetSelectionId, notification.ClassId));
            theSelection.Status = Storage.FacetSelections.Status.Bound;
        }

        if (notification.Type == ChangedEvent.BindingType.Unbind)
        {
            await _mediator.Send(new RemoveExpertClassFormBq.Command(notification.FacetSelectionId, notification.ClassId, null));
            theSelection.Status = Storage.FacetSelections.Status.Unbound;
        }

        await _dbContext.SaveChangesAsync();
    }
}
