/*
 * Passes a batch of changed cut values as is to the cuts BigQuery command, the list form of the
 * single-value cut handler.
 */
using MediatR;

namespace Platform.Products.FacetClassifier.EntityChangesAudit.CutChangedList;

public sealed class CommandHandler: AsyncRequestHandler<Command>
{
    private readonly IMediator _mediator;

    public CommandHandler(IMediator mediator)
    {
        _mediator = mediator;
    }

    protected sealed override async Task Handle(
        Command request, 
        CancellationToken cancellationToken)
    {
        // The incoming cancellation token is not passed on.
        await _mediator.Send(new ToBigQuery.Cuts.Command(null,
            request.LanguageId,
            request.ChangedValues), CancellationToken.None);
    }
}
