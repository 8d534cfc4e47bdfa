/*
 * Builds a lock key unique to each facet selection id and asks the injected lock manager to
 * acquire it, passing the cancellation token through.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Core.Locking;

namespace Platform.Products.FacetClassifier.FacetSelections.Changes;

public sealed class Locker
{
    readonly ILockManager _lockManager;

    public Locker(ILockManager lockManager) => _lockManager = lockManager;

    public Task<ILock> TryLock(Guid facetSelectionId, CancellationToken ct = default) =>
        _lockManager.TryAcquire(
            $"products-facet-classifier.facet-selection.{facetSelectionId}",
            cancellationToken: ct);
}
