/*
 * Creates a class for a locality: it refuses while the recalculation snapshot is locked, checks
 * the changes against the update validator's rules, then stores the new entity and returns its id.
 */
using FluentValidation;
using MediatR;
using Platform.Products.FacetClassifier.Storage;

namespace Platform.Products.FacetClassifier.Classes.EntityChanges.Create;

public record Command(string LocalityId, ClassChanges Changes) : IRequest<Guid>;

public sealed class CommandHandler(
    FacetClassifierDbContext dbContext,
    RecalculationSnapshotLocker snapshotLocker
) : IRequestHandler<Command, Guid>
{
    public async Task<Guid> Handle(Command request, CancellationToken cancellationToken)
    {
        await snapshotLocker.ThrowIfLocked(cancellationToken);

        // Update's rules with an empty id: a new class has no row of its own and no children.
        await new Update.Command.Validator(dbContext)
            .ValidateAndThrowAsync(new Update.Command(Guid.Empty, request.Changes), cancellationToken);

        var theEntity = request.Changes.ToStorageEntity();
        // Assigned after the conversion, so the command's locality replaces anything
        // ToStorageEntity set.
        theEntity.LocalityId = request.LocalityId;

        dbContext.Add(theEntity);
        await dbContext.SaveChangesAsync(cancellationToken);

        return theEntity.Id;
    }
}
