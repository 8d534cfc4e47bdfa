/*
 * Rebuilds a class's Features under a lock on the class id. Every selection bound to the class
 * contributes its active features, whatever its status. BigQuery then keeps only the features that
 * actually occur in the class's facets, and that result replaces the stored list. For example,
 * active sets {a,b} and {b,c} merge to {a,b,c}; if the facets contain only a and c, Features
 * becomes [a,c].
 */
using System.Collections.Immutable;
using MediatR;
using Platform.Products.FacetClassifier.Classes.FacetSelectionBinding.FeaturesRecalculation.GetIntersectedFeaturesFromBq;
using Platform.Products.FacetClassifier.Storage;
using Platform.Products.FacetClassifier.Storage.FacetSelections;
using Microsoft.EntityFrameworkCore;
using Core.Exceptions;

namespace Platform.Products.FacetClassifier.Classes.FacetSelectionBinding.FeaturesRecalculation.RecalculateFeatures;

public sealed class CommandHandler : AsyncRequestHandler<Command>
{
    private readonly IMediator _mediator;
    private readonly FacetClassifierDbContext _dbContext;
    private readonly Locker _locker;

    public CommandHandler(IMediator mediator, FacetClassifierDbContext dbContext, Locker locker)
    {
        _mediator = mediator;
        _dbContext = dbContext;
        _locker = locker;
    }

    protected override async Task Handle(Command request, CancellationToken cancellationToken)
    {
        using var @lock = await _locker.TryLock(request.ClassId, cancellationToken);

        var theClass = await _dbContext.Classes
            .AsQueryable()
            .SingleOrDefaultAsync(c => c.Id == request.ClassId, cancellationToken);
        // A missing class is reported as NotFoundException.
        if (theClass is null)
            throw new NotFoundException();

        // The selections are only read and never changed, so they are not tracked.
        var activeSelectionsFeatures = (await _dbContext.FacetSelections
                .AsQueryable()
                .AsNoTracking()
                .Where(fs => fs.BoundClassId == request.ClassId)
                .ToListAsync(cancellationToken)
            )
            .Where(fs => fs.Definition.Features?.Active is not null)
            .SelectMany(fs => fs.Definition.Features!.Active!)
            .ToImmutableHashSet();

        var intersect = await _mediator.Send(new Query(
            ClassId: request.ClassId,
            Features: activeSelectionsFeatures), cancellationToken);

        // The previous feature list is overwritten, not merged with the new one.
        theClass.Features = intersect.ToArray();

        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
