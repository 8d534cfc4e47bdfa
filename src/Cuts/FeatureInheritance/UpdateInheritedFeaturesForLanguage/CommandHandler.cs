/*
 * Rebuilds one language's inherited cut features: it deletes the old inherited rows, links cuts by
 * id prefix, and gives each cut every feature of its linked descendants that it lacks. Both
 * changes are saved together, and then feature and cut change lists are sent.
 */
using System.Collections.Immutable;
using Core.Extensions;
using MediatR; 
using Microsoft.EntityFrameworkCore;
using Platform.Products.FacetClassifier.EntityChangesAudit;
using Platform.Products.FacetClassifier.EntityChangesAudit.CutChangedList;
using Platform.Products.FacetClassifier.EntityChangesAudit.FeatureChangedList;
using Platform.Products.FacetClassifier.Storage;
using Platform.Products.FacetClassifier.Storage.CutFeatures;

namespace Platform.Products.FacetClassifier.Cuts.FeatureInheritance.UpdateInheritedFeaturesForLanguage;

public sealed class CommandHandler : AsyncRequestHandler<Command>
{
    private readonly IMediator _mediator;
    private readonly FacetClassifierDbContext _dbContext;
    private readonly RecalculationSnapshotLocker _snapshotLocker;

    public CommandHandler(IMediator mediator, FacetClassifierDbContext dbContext, RecalculationSnapshotLocker snapshotLocker)
    {
        _mediator = mediator;
        _dbContext = dbContext;
        _snapshotLocker = snapshotLocker;
    }

    protected override async Task Handle(Command request, CancellationToken cancellationToken)
    {
        // The lock check runs before any row is read or changed.
        await _snapshotLocker.ThrowIfLocked(cancellationToken);

        var existingInheritedFeatures = await _dbContext.CutFeatures
            .AsQueryable().Where(cf => cf.LanguageId == request.LanguageId && cf.IsInherited)
            .ToListAsync(cancellationToken);

        // These rows are only marked for deletion here; the list is still reported to the audit
        // below.
        _dbContext.CutFeatures.RemoveRange(existingInheritedFeatures);

        // Reads only own rows, untracked, so the pending removal does not affect this result.
        var cutFeatures = await _dbContext.CutFeatures.AsQueryable().AsNoTracking()
            .Where(cf => cf.LanguageId == request.LanguageId && !cf.IsInherited)
            .Select(cf => new {Cut = cf.CutId, Feature = cf.FeatureId})
            .ToListAsync(cancellationToken);

        // Each node holds a cut's own features, so a cut with none gets no inherited rows.
        var tree = cutFeatures.GroupBy(cf => cf.Cut, cf => cf.Feature)
            .ToDictionary(cf => cf.Key, cf => new CutWithInheritance(cf.Key, cf.ToImmutableArray()));

        foreach (var (cut, cutWithInheritance) in tree)
        {
            var path = cut;

            do
            {
                // Drops one trailing character per step and links the cut to every prefix found,
                // not only the nearest. For example, "ABC" joins the children of both "AB" and
                // "A".
                path = path[..^1];

                if(tree.TryGetValue(path, out var parent))
                    parent.Children.Add(cutWithInheritance);
            } while (path.Length > 1);
        }

        // Because links skip levels, a node can be yielded twice; for "A" the order is AB, ABC,
        // ABC. Except returns distinct features minus the cut's own, so each missing feature gets
        // one row.
        var inheritedFeatures = tree.Values
            .Select(cut => (Cut: cut, Children: UnwindChildren(cut)))
            .Select(cut => cut.Children.SelectMany(c => c.Features).Except(cut.Cut.Features)
                .Select(f => new CutFeature
                {
                    LanguageId = request.LanguageId,
                    CutId = cut.Cut.Cut,
                    FeatureId = f,
                    IsInherited = true
                }))
            .Flatten()
            .ToArray();


        _dbContext.CutFeatures.AddRange(inheritedFeatures);

        // Deletions and insertions are committed in this one call.
        await _dbContext.SaveChangesAsync(cancellationToken);

        // Runs after saving with CancellationToken.None, so cancelling the request does not skip
        // these sends.
        await _mediator.Send(new Platform.Products.FacetClassifier.EntityChangesAudit.FeatureChangedList.Command(request.LanguageId,
                existingInheritedFeatures.Concat(inheritedFeatures).Distinct()
                    .Select(x => new ChangedValue(x.FeatureId, ChangeType.Update)).ToArray()),
            CancellationToken.None);
        await _mediator.Send(new Platform.Products.FacetClassifier.EntityChangesAudit.CutChangedList.Command(request.LanguageId,
                existingInheritedFeatures.Concat(inheritedFeatures).Distinct()
                    .Select(x => new ChangedValue(x.CutId, ChangeType.Update)).ToArray()),
            CancellationToken.None);
    }

    /// <summary>
    /// Walks depth-first and lazily, yielding each child before its descendants.
    /// </summary>
    private static IEnumerable<CutWithInheritance> UnwindChildren(CutWithInheritance cut)
    {
        if (cut.Children.Any())
        {
            foreach (var child in cut.Children)
            {
                yield return child;

                foreach (var descendant in UnwindChildren(child))
                {
                    yield return descendant;
                }
            }
        }
    }
}
