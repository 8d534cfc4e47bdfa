/*
 * Wraps a single changed cut value in a one-element array and sends it, with the language, to the
 * cuts BigQuery command through the mediator.
 */
using MediatR;

namespace Platform.Products.FacetClassifier.EntityChangesAudit.CutChanged;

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
        // CancellationToken.None means cancelling this request does not stop the forwarded send.
        await _mediator.Send(new ToBigQuery.Cuts.Command(null,
            request.LanguageId,
            new[]
            {
                new ChangedValue(request.Value, request.ChangeType)
            }), CancellationToken.None);
    }
}
