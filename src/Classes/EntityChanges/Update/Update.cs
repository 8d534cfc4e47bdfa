/*
 * Applies an update to a class's name, parent and brand. The handler refuses to work while a
 * recalculation snapshot lock is held, locks the class id, validates the command and then saves
 * the changes. When the parent changed and the class has facet searches, it then sends a publish
 * command and one audit command for each facet search.
 */
#region

using System;
using System.Threading;
using System.Threading.Tasks;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Platform.Products.FacetClassifier.ClassFacetSearches;
using Platform.Products.FacetClassifier.EntityChangesAudit.ClassChanged;
using Platform.Products.FacetClassifier.Storage;
using Core.Exceptions;
using Core.Locking;
using Microsoft.Extensions.Logging;

#endregion

namespace Platform.Products.FacetClassifier.Classes.EntityChanges.Update;

public record Command(Guid Id, ClassChanges Changes) : IRequest
{
    internal sealed class Validator : AbstractValidator<Command>
    {
        private ClassHierarchyValidator _hierarchyValidator;

        public Validator(FacetClassifierDbContext dbContext)
        {
            // A new Validator is built for each handled command, and with it a new hierarchy
            // validator holding its own parent field.
            _hierarchyValidator = new ClassHierarchyValidator(dbContext);

            RuleFor(x => x.Changes.Name)
                .NotNull().WithMessage("missing")
                .NotEmpty().WithMessage("missing")
                .MaximumLength(100).WithMessage("tooLong");

            // The name must be unique among other classes; the class's own row is excluded, so
            // keeping the same name passes.
            RuleFor(x => new { x.Id, x.Changes.Name }).MustAsync(async (idName, ct) =>
                {
                    return !await dbContext.Classes.AsQueryable().AnyAsync(
                        c => c.Name == idName.Name && c.Id != idName.Id,
                        ct
                    );
                }
            ).WithMessage("duplicate");

            // A null ParentId passes this check; only self-parenting is caught here, and deeper
            // cycles are caught by the hierarchy validator.
            RuleFor(x => x.Changes.ParentId)
                .NotEqual(c => c.Id)
                .WithMessage("recursion");

            RuleFor(x => new HierarchyNode(x.Id, x.Changes.ParentId))
                .SetValidator(_hierarchyValidator);
        }
    }
}

public sealed class CommandHandler(
    IMediator mediator,
    FacetClassifierDbContext dbContext,
    Locker locker,
    RecalculationSnapshotLocker snapshotLocker
) : AsyncRequestHandler<Command>
{
    private IMediator _mediator = mediator;
    private FacetClassifierDbContext _dbContext = dbContext;
    private Locker _locker = locker;
    private RecalculationSnapshotLocker _snapshotLocker = snapshotLocker;

    protected override async Task Handle(Command request, CancellationToken cancellationToken)
    {
        await _snapshotLocker.ThrowIfLocked(cancellationToken);
        
        // The lock is held until Handle returns, covering validation, the save and the follow-up
        // sends.
        using var @lock = await _locker.TryLock(request.Id, cancellationToken);

        await new Command.Validator(_dbContext).ValidateAndThrowAsync(request, cancellationToken);

        var theEntity = await _dbContext.Classes.AsQueryable()
            .Include(x => x.FacetSearches)
            .SingleOrDefaultAsync(c => c.Id == request.Id, cancellationToken);

        if (theEntity is null) throw new NotFoundException();
        // Compared before the assignment below overwrites ParentId.
        var parentChanged = theEntity.ParentId != request.Changes.ParentId;

        theEntity.Name = request.Changes.Name;
        theEntity.ParentId = request.Changes.ParentId;
        theEntity.BrandId = request.Changes.BrandId;

        await _dbContext.SaveChangesAsync(cancellationToken);

        if (parentChanged && theEntity.FacetSearches.Any())
        {
            // CancellationToken.None keeps the request token from cancelling these sends once the
            // changes are already saved.
            await _mediator.Send(new ClassFacetSearches.PublishCreatedOrUpdatedEvent.Command(theEntity.Id, null), CancellationToken.None);

            // Sends one Update audit for each facet search, with its definition converted from the
            // stored form.
            foreach (var facetSearch in theEntity.FacetSearches ?? [])
            {
                await _mediator.Send(new EntityChangesAudit.ClassChanged.Command(
                    EntityChangesAudit.ChangeType.Update,
                    facetSearch.ClassId,
                    facetSearch.LanguageId,
                    null,
                    ClassFacetSearches.Definition.FromStorageEntity(facetSearch.Definition)
                ), CancellationToken.None);
            }
        }
    }
}
