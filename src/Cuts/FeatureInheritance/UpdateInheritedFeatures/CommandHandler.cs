/*
 * Fetches the language ids that have cut features, then sends a per-language update for each one.
 * The updates run one at a time, in list order. If one throws, the loop stops and later languages
 * are skipped. An empty list sends nothing.
 */
using MediatR;

namespace Platform.Products.FacetClassifier.Cuts.FeatureInheritance.UpdateInheritedFeatures;

public sealed class CommandHandler : AsyncRequestHandler<Command>
{
    private readonly IMediator _mediator;

    public CommandHandler(IMediator mediator)
    {
        _mediator = mediator;
    }

    protected override async Task Handle(Command request, CancellationToken cancellationToken)
    {
        var languages = await _mediator.Send(new GetAvailableLanguages.Query(), cancellationToken);
        foreach (var language in languages)
        {
            await _mediator.Send(new UpdateInheritedFeaturesForLanguage.Command(language), cancellationToken);
        }
    }
}
