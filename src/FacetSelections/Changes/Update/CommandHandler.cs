/*
 * Applies an edit to a stored facet selection. It validates the command, loads the entity, takes a
 * per-selection lock and reloads under it. It then overwrites the editable parent, filter and
 * feature fields, marks the selection NeedRecalculation, saves, and publishes ChangedEvent with
 * the definition as it was before. Only a selection in Ready status can be edited, so the status
 * set here blocks further edits until something returns it to Ready.
 */
using Core.Exceptions;
using Core.Locking;
using FluentValidation;
using FluentValidation.Results;
using Force.DeepCloner;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Platform.Products.FacetClassifier.Storage;
using Platform.Products.FacetClassifier.Storage.FacetSelections;

namespace Platform.Products.FacetClassifier.FacetSelections.Changes.Update;

public sealed class CommandHandler : AsyncRequestHandler<Command>
{
    private readonly FacetClassifierDbContext _dbContext;
    private readonly IMediator _mediator;
    private readonly Locker _locker;

    public CommandHandler(FacetClassifierDbContext dbContext, IMediator mediator, Locker locker)
    {
        _dbContext = dbContext;
        _mediator = mediator;
        _locker = locker;
    }
    protected override async Task Handle(Command request, CancellationToken cancellationToken)
    {
        // Validation runs before the entity is read; a failure throws and nothing is changed.
        await new Command.Validator(_dbContext).ValidateAndThrowAsync(request, cancellationToken);

        Storage.FacetSelections.Selection? theEntity = await _dbContext.FacetSelections.AsQueryable().SingleOrDefaultAsync(fs => fs.Id == request.Id, cancellationToken);

        if (theEntity is null)
        {
            throw new NotFoundException();
        }

        // The lock is released when this handle is disposed at the end of the method, so it also
        // covers the save and the publish.
        using var _ = await _locker.TryLock(theEntity.Id, cancellationToken);
        // Read again under the lock, so the check sees what an update that held it before saved.
        await _dbContext.Entry(theEntity).ReloadAsync(cancellationToken);

        // The check uses the reloaded data, so a selection already marked NeedRecalculation by
        // another edit is rejected with a notReady failure.
        if (theEntity.Status != Status.Ready)
        {
            throw new ValidationException([new ValidationFailure("@", "notReady")]);
        }

        var newEntity = request.Selection.ToStorageEntity();

        // A deep clone is needed because the assignments below change this same object graph; a
        // plain reference would show the new values in the event.
        var oldDefinition = theEntity.Definition.DeepClone();

        // Only the fields listed here are copied; any other member of the stored definition keeps
        // its current value.
        theEntity.ParentId = newEntity.ParentId;

        theEntity.Definition.Filters.FeaturesQuery = newEntity.Definition.Filters.FeaturesQuery;
        theEntity.Definition.Filters.CutsQuery = newEntity.Definition.Filters.CutsQuery;
        theEntity.Definition.Filters.WordsQuery = newEntity.Definition.Filters.WordsQuery;
        theEntity.Definition.Filters.BrandIds = newEntity.Definition.Filters.BrandIds;
        theEntity.Definition.Filters.ClassIds = newEntity.Definition.Filters.ClassIds;
        theEntity.Definition.Filters.FacetIds = newEntity.Definition.Filters.FacetIds;
        theEntity.Definition.Filters.FacetsMarkedUpByCutsPercentMoreThan = newEntity.Definition.Filters.FacetsMarkedUpByCutsPercentMoreThan;
        theEntity.Definition.Filters.FacetsClassificationStatus = newEntity.Definition.Filters.FacetsClassificationStatus;
        theEntity.Definition.Filters.FacetNamesContains = newEntity.Definition.Filters.FacetNamesContains;
        theEntity.Definition.Filters.ClassAutoclassificationProbabilitiesRange = newEntity.Definition.Filters.ClassAutoclassificationProbabilitiesRange;
        theEntity.Definition.Filters.IncludeActiveFeatures = newEntity.Definition.Filters.IncludeActiveFeatures;
        theEntity.Definition.Filters.LanguageId = newEntity.Definition.Filters.LanguageId;
        theEntity.Definition.Filters.LocalityId = newEntity.Definition.Filters.LocalityId;
           
        theEntity.Definition.Features.Active = newEntity.Definition.Features.Active;
        theEntity.Definition.Features.Discarded = newEntity.Definition.Features.Discarded;

        theEntity.Status = Status.NeedRecalculation;
        theEntity.UpdatedAt = DateTimeOffset.UtcNow;

        await _dbContext.SaveChangesAsync(cancellationToken);

        await _mediator.Publish(new ChangedEvent(theEntity.Id, oldDefinition), cancellationToken);
    }
}
