/*
 * Notification without data whose handler sends a DeleteStale.Command, so publishing it runs the
 * stale deletion. The handler's task completes when that command's handler does.
 */
using MediatR;

namespace Platform.Products.FacetClassifier.FacetSelections.Changes.ShouldDeleteStale;

public record Event : INotification;

public sealed class EventHandler : INotificationHandler<Event>
{
    private readonly IMediator _mediator;

    public EventHandler(IMediator mediator)
    {
        _mediator = mediator;
    }
    
    public Task Handle(Event notification, CancellationToken cancellationToken)
    {
        return _mediator.Send(new DeleteStale.Command(), cancellationToken);
    }
}
