/*
 * Forwards feature change lists to the BigQuery features audit command without a class id.
 */
using MediatR;

namespace Platform.Products.FacetClassifier.EntityChangesAudit.FeatureChangedList;

public sealed class CommandHandler(IMediator mediator) : AsyncRequestHandler<Command>
{
    protected override async Task Handle(Command request, CancellationToken cancellationToken)
    {
        // Passing CancellationToken.None lets the audit write finish even if the caller cancels.
        await mediator.Send(new ToBigQuery.Features.Command(null, request.LanguageId, request.ChangedValues), CancellationToken.None);
    }
}
