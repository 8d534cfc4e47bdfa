/*
 * Wraps one changed feature value in a single-element array and sends it, with the language, to
 * the features BigQuery command through the mediator.
 */
using MediatR;

namespace Platform.Products.FacetClassifier.EntityChangesAudit.FeatureChanged;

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
        // CancellationToken.None keeps caller cancellation from reaching the forwarded send.
        await _mediator.Send(new ToBigQuery.Features.Command(null,
            request.LanguageId,
            new[]
            {
                new ChangedValue(request.Value, request.ChangeType)
            }), CancellationToken.None);
    }
}
