/*
 * Handles the create command in four steps. It validates the request, converts the selection to a
 * storage entity and saves it while holding a lock keyed by the entity's id. It then publishes a
 * change event and returns that id.
 */
using Core.Locking;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Platform.Products.FacetClassifier.FacetSelections.Changes.Create;
using Platform.Products.FacetClassifier.Storage;
using Platform.Products.FacetClassifier.Storage.FacetSelections;

namespace Platform.Products.FacetClassifier.FacetSelections.Changes.Create;

public sealed class CommandHandler : IRequestHandler<Command, Guid>
{
    private readonly FacetClassifierDbContext _dbContext;
    private readonly IMediator _mediator;
    private readonly Locker _locker;

    public CommandHandler(
        FacetClassifierDbContext dbContext,
        IMediator mediator,
        Locker locker)
    {
        _dbContext = dbContext;
        _mediator = mediator;
        _locker = locker;
    }

    public async Task<Guid> Handle(Command request, CancellationToken cancellationToken)
    {
        // Validation throws before anything is added to the context, so an invalid request leaves
        // no pending entity.
        await new Command.Validator(_dbContext)
                .ValidateAndThrowAsync(request, cancellationToken);

        var facetSelection = request.Selection.ToStorageEntity();
        await _dbContext.FacetSelections.AddAsync(facetSelection, cancellationToken);

        // Because of using var, the lock is released only when the method ends, so it covers both
        // the save and the published event.
        using var @lock = await _locker.TryLock(facetSelection.Id, cancellationToken);
        await _dbContext.SaveChangesAsync(cancellationToken);

        await _mediator.Publish(new ChangedEvent(facetSelection.Id, null), cancellationToken);
        
        return facetSelection.Id;
    }
}
