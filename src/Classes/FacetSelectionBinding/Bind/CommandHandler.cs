/*
 * Binds a facet selection to a class, under a lock on each of the two ids. The handler validates
 * the request, marks the selection as bound to the class, and records a Bind history row holding a
 * copy of the selection's definition. It then has BigQuery set the class on the selection's facets
 * and adds the returned row count to the class's FacetsCount. The database changes are saved, and
 * only after that is a ChangedEvent published so that other handlers can react to the new binding.
 */
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Core.Contracts;
using Platform.Products.FacetClassifier.Classes.FacetSelectionBinding.FeaturesRecalculation;
using Platform.Products.FacetClassifier.Classes.FacetSelectionBinding.FeaturesRecalculation.SelectionsChanged;
using Platform.Products.FacetClassifier.Storage;
using Platform.Products.FacetClassifier.Storage.FacetSelections;
using Platform.Products.FacetClassifier.FacetSelections.Changes;
using Platform.Products.FacetClassifier.Storage.Binding;

namespace Platform.Products.FacetClassifier.Classes.FacetSelectionBinding.Bind;

public sealed class CommandHandler : IRequestHandler<Command, TotalAndAffectedCounts>
{
    private readonly FacetClassifierDbContext _dbContext;
    private readonly IMediator _mediator;
    private readonly Locker _classLocker;
    private readonly Platform.Products.FacetClassifier.FacetSelections.Changes.Locker _facetSelectionLocker;
    
    public CommandHandler(
        FacetClassifierDbContext dbContext,
        IMediator mediator,
        Locker classLocker,
        Platform.Products.FacetClassifier.FacetSelections.Changes.Locker facetSelectionLocker)
    {
        _dbContext = dbContext;
        _mediator = mediator;
        _classLocker = classLocker;
        _facetSelectionLocker = facetSelectionLocker;
    }

    /// <summary>
    /// Both ids are locked before validation runs, so the Active-status check and the writes that
    /// follow all happen while the locks are held.
    /// </summary>
    public async Task<TotalAndAffectedCounts> Handle(Command request, CancellationToken cancellationToken)
    {
        using var classLock = await _classLocker.TryLock(request.ClassId, cancellationToken);
        using var selectionLock = await _facetSelectionLocker.TryLock(request.FacetSelectionId, cancellationToken);

        await new Command.Validator(_dbContext)
            .ValidateAndThrowAsync(request, cancellationToken);

        // SingleAsync is used here because the validator has already confirmed that both rows
        // exist.
        var theSelection = await _dbContext.FacetSelections
            .AsQueryable()
            .SingleAsync(fs => fs.Id == request.FacetSelectionId, cancellationToken);

        var theClass = await _dbContext.Classes
            .AsQueryable()
            .SingleAsync(c => c.Id == request.ClassId, cancellationToken);

        theSelection.BoundClassId = theClass.Id;

        // The history row stores the definition as it stands at bind time, so it stays readable
        // even if the selection is edited later.
        var binding = new Storage.Binding.FacetSelectionBinding()
        {
            Id = Guid.NewGuid(),
            CreatedAt = DateTimeOffset.UtcNow,
            ClassId = theClass.Id,
            FacetSelectionId = theSelection.Id,
            Action = ActionType.Bind,
            DefinitionSnapshot = theSelection.Definition,
        };

        await _dbContext.FacetSelectionBindings.AddAsync(binding, cancellationToken);

        cancellationToken.ThrowIfCancellationRequested();

        // Returns the number of facet rows updated in BigQuery, which becomes this bind's
        // contribution to the class total. For example, a class at 120 facets that gains 30 ends
        // at 150.
        var affectedCount = (uint) await _mediator.Send(new FacetSelectionBinding.SetClassToFacetsInBq.Command(
            FacetSelectionId: theSelection.Id, ClassId: theClass.Id));
        theClass.FacetsCount += affectedCount;
        theSelection.Status = Status.Bound;

        await _dbContext.SaveChangesAsync();

        // CancellationToken.None means the event is still published after the save has committed,
        // even if the caller cancels the request.
        await _mediator.Publish(
            new ChangedEvent(theClass.Id, request.FacetSelectionId, ChangedEvent.BindingType.Bind),
            CancellationToken.None);

        // Both counts carry the same value, the number of facets this bind touched.
        return new TotalAndAffectedCounts()
        {
            TotalCount = affectedCount,
            AffectedCount = affectedCount
        };
    }
}
