/*
 * Turns the notification into an UpdateInheritedFeatures command and sends it with the same
 * cancellation token, so handling the notification waits on the full update.
 */
using MediatR;
using Platform.Products.FacetClassifier.Cuts.FeatureInheritance.UpdateInheritedFeatures;

namespace Platform.Products.FacetClassifier.Cuts.FeatureInheritance.ShouldUpdateInheritedFeatures;

public sealed class EventHandler : INotificationHandler<Event>
{
    private readonly IMediator _mediator;

    public EventHandler(IMediator mediator)
    {
        _mediator = mediator;
    }

    public Task Handle(Event notification, CancellationToken cancellationToken)
    {
        return _mediator.Send(new Command(), cancellationToken);
    }
}
