/*
 * Stops an operation while the snapshot-creation lock is held by asking the lock manager and
 * throwing LockNotAcquiredException if the key is locked.
 */
using Core.Locking;
using Core.Locking.Abstractions;

namespace Platform.Products.FacetClassifier;

public sealed class RecalculationSnapshotLocker
{
	const string Key = "expert-predictor-recalculation.snapshots.create";
	readonly ILockManager _lockManager;

	public RecalculationSnapshotLocker(ILockManager lockManager) => _lockManager = lockManager;

	public async Task ThrowIfLocked(CancellationToken ct = default)
	{
		// Only queries the lock; it never acquires or holds it.
		if (await _lockManager.IsLocked(Key))
			throw new LockNotAcquiredException("Snapshot is creating", Key);
	}
}
