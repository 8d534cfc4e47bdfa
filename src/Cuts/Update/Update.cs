/*
 * Replaces the set of features linked to an existing cut. The handler first awaits the snapshot
 * locker's ThrowIfLocked check, then validates the command, loads the cut with its links and
 * applies only the difference between requested and stored links before saving. After the save it
 * sends a cleanup command, publishes the cut's created-or-updated event and sends audit commands
 * for the changed cut and features.
 */
using System.Collections.Immutable;
using Core.Contracts;
using Core.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Platform.Products.FacetClassifier.EntityChangesAudit;
using Platform.Products.FacetClassifier.Storage;
using Platform.Products.FacetClassifier.Storage.CutFeatures;

namespace Platform.Products.FacetClassifier.Cuts.Update
{
    public record Command(
        string LanguageId,
        string Id,
        IReadOnlyCollection<IdDto<string>> Features)
        : Key(LanguageId, Id), IRequest
    {
        /// <summary>
        /// All three ids are trimmed and lower-cased like WhereKey's key; the sequence is lazy and
        /// builds new entities each time it is enumerated.
        /// </summary>
        internal IEnumerable<CutFeature> EnumerateCutFeatures()
            => Features.Select(f => new CutFeature
            {
                LanguageId = LanguageId.Trim().ToLowerInvariant(),
                CutId = Id.Trim().ToLowerInvariant(),
                FeatureId = f.Id.Trim().ToLowerInvariant(),
            });

        public sealed class Validator
            : AbstractValidator<Command>
        {
            public Validator()
            {
                RuleFor(x => x.LanguageId).NotNull().NotEmpty().WithMessage("missing");
                RuleFor(x => x.Id).NotNull().NotEmpty().WithMessage("missing");
                RuleFor(x => x.Features)
                    .NotNull()
                    .NotEmpty()
                    .WithMessage("missing");
                // Each entry must be non-null with an id of at most 100 characters; a null Id
                // fails because the null-conditional comparison yields false.
                RuleForEach(x => x.Features)
                    .NotNull()
                    .NotEmpty()
                    .WithMessage("invalid")
                    .Must(x => x is null || x.Id?.Length <= 100)
                    .WithMessage("tooLong");
            }
        }
    }

    public sealed class CommandHandler(IMediator mediator, FacetClassifierDbContext dbContext, RecalculationSnapshotLocker snapshotLocker)
        : AsyncRequestHandler<Command>
    {
        private IMediator _mediator = mediator;
        private FacetClassifierDbContext _dbContext = dbContext;
        private RecalculationSnapshotLocker _snapshotLocker = snapshotLocker;
        
        protected override async Task Handle(Command request, CancellationToken cancellationToken)
        {
            await _snapshotLocker.ThrowIfLocked(cancellationToken);
            
            await new Command.Validator().ValidateAndThrowAsync(request, cancellationToken).ConfigureAwait(false);

            var theEntity = await _dbContext.Cuts.AsQueryable()
                .WhereKey(request)
                .Include(c => c.CutFeatures)
                .SingleOrDefaultAsync(cancellationToken)
                .ConfigureAwait(false);
            if (theEntity == null)
                throw new NotFoundException();

            // Both sides are materialized before the loops mutate theEntity.CutFeatures, so
            // removal never iterates the collection it changes.
            var newCutFeatures = request.EnumerateCutFeatures().ToImmutableArray();
            var existingCutFeatures = theEntity.CutFeatures.ToImmutableArray();
            // Two set differences under CutFeatureEqualityComparer: stored {a,b} and requested
            // {b,c} remove a, add c and leave b untouched.
            var cutFeaturesToRemove = existingCutFeatures
                .Except(newCutFeatures, new CutFeatureEqualityComparer()).ToImmutableArray();
            var cutFeaturesToAdd = newCutFeatures
                .Except(existingCutFeatures, new CutFeatureEqualityComparer()).ToImmutableArray();

            foreach (var cf in cutFeaturesToRemove)
            {
                theEntity.CutFeatures.Remove(cf);
            }
            foreach (var cf in cutFeaturesToAdd)
            {
                theEntity.CutFeatures.Add(cf);
            }

            await _dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

            // Runs only after the save; this and later calls pass CancellationToken.None so they
            // proceed once the change is committed.
            await _mediator.Send(new Features.DeleteAllNotLinked.Command(), CancellationToken.None).ConfigureAwait(false);

            await _mediator.Publish(CreatedOrUpdatedEvent.FromStorageEntity(theEntity), CancellationToken.None).ConfigureAwait(false);
            
            // Each added or removed link gives one Update entry keyed by its cut id, the next call
            // one keyed by its feature id; no changes give empty lists.
            await _mediator.Send(
            new EntityChangesAudit.CutChangedList.Command(request.LanguageId,
                cutFeaturesToRemove.Concat(cutFeaturesToAdd).Distinct().Select(x => new ChangedValue(x.CutId, ChangeType.Update)).ToArray()),
                CancellationToken.None).ConfigureAwait(false);
            
            await _mediator.Send(
            new EntityChangesAudit.FeatureChangedList.Command(request.LanguageId,
                cutFeaturesToRemove.Concat(cutFeaturesToAdd).Distinct().Select(x => new ChangedValue(x.FeatureId, ChangeType.Update)).ToArray()),
                CancellationToken.None).ConfigureAwait(false);
        }
    }
}
