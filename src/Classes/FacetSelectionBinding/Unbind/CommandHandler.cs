/*
 * Unbinds a facet selection from a class. The handler takes locks on the class and the selection,
 * validates the request, and loads both entities. It then records an Unbind binding row and clears
 * the selection's class from its facets in BigQuery. Next it lowers the class's facet count by the
 * rows cleared and marks the selection Unbinding. After saving, it publishes a ChangedEvent of
 * type Unbind.
 */
using Core.Contracts;
using FluentValidation;
using Core.Locking;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Platform.Products.FacetClassifier.Storage;
using Platform.Products.FacetClassifier.Storage.Binding;
using Platform.Products.FacetClassifier.Storage.Classes;
using Platform.Products.FacetClassifier.Storage.FacetSelections;
using Platform.Products.FacetClassifier.Classes.FacetSelectionBinding.UnsetClassFromFacetsInBq;

namespace Platform.Products.FacetClassifier.Classes.FacetSelectionBinding.Unbind;

public sealed class CommandHandler : IRequestHandler<Command, TotalAndAffectedCounts>
{
    private readonly FacetClassifierDbContext _dbContext;
    private readonly IMediator                _mediator;
    private readonly Locker                   _classLocker;
    private readonly FacetSelections.Changes.Locker _selectionLocker;

    public CommandHandler(
        FacetClassifierDbContext dbContext,
        IMediator mediator,
        Locker classLocker,
        FacetSelections.Changes.Locker selectionLocker
    )
    {
        _dbContext      = dbContext;
        _mediator       = mediator;
        _classLocker    = classLocker;
        _selectionLocker = selectionLocker;
    }

    public async Task<TotalAndAffectedCounts> Handle(Command request, CancellationToken cancellationToken)
    {
        using ILock? classLock     = await _classLocker.TryLock(request.ClassId, cancellationToken);
        using ILock? selectionLock = await _selectionLocker.TryLock(request.FacetSelectionId, cancellationToken);
        // Validation runs only after both locks are taken. The using declarations keep the locks
        // until Handle returns.
        await new Command.Validator(_dbContext).ValidateAndThrowAsync(request, cancellationToken);

        Selection theSelection = await _dbContext.FacetSelections
                                                 .AsQueryable()
                                                 .SingleAsync(fs => fs.Id == request.FacetSelectionId, cancellationToken);
        Class theClass = await _dbContext.Classes
                                         .AsQueryable()
                                         .SingleAsync(c => c.Id == request.ClassId, cancellationToken);

        // The binding row stores a snapshot of the selection's definition as it is at this moment.
        Storage.Binding.FacetSelectionBinding newBinding = new()
        {
            Id                 = Guid.NewGuid(),
            CreatedAt          = DateTimeOffset.UtcNow,
            ClassId            = theClass.Id,
            FacetSelectionId   = theSelection.Id,
            Action             = ActionType.Unbind,
            DefinitionSnapshot = theSelection.Definition,
        };

        await _dbContext.FacetSelectionBindings.AddAsync(newBinding, cancellationToken);

        // BoundClassId is cleared only when it points to this class, so a selection bound to
        // another class keeps that binding.
        if (theSelection.BoundClassId == theClass.Id)
        {
            theSelection.BoundClassId = null;
        }

        // This is the last cancellation check. The BigQuery update below is sent with default, so
        // once it starts it is not cancelled.
        cancellationToken.ThrowIfCancellationRequested();
        uint affectedCount = (uint)await _mediator.Send(new UnsetClassFromFacetsInBq.Command(theSelection.Id, request.ClassId, null), default);
        // The subtraction stops at zero instead of wrapping the unsigned count. With FacetsCount
        // 10 and 3 affected rows the count becomes 7, and with 5 and 8 it becomes 0.
        theClass.FacetsCount = affectedCount > theClass.FacetsCount ? 0u : theClass.FacetsCount - affectedCount;
        theSelection.Status   = Status.Unbinding;

        // The binding row, the cleared BoundClassId, the count and the status are saved together
        // before the notification is published.
        await _dbContext.SaveChangesAsync();

        await _mediator.Publish(new ChangedEvent(request.ClassId, request.FacetSelectionId, ChangedEvent.BindingType.Unbind));

        // Both counts are the number of BigQuery rows whose class was cleared.
        return new TotalAndAffectedCounts
        {
            TotalCount    = affectedCount,
            AffectedCount = affectedCount
        };
    }
}
