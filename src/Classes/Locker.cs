/*
 * Tries to acquire a named lock for one class through the lock manager, using a lock name that
 * embeds the class id.
 */
using Core.Locking;

namespace Platform.Products.FacetClassifier.Classes;

public sealed class Locker
{
	private readonly ILockManager _lockManager;

	public Locker(ILockManager lockManager)
	{
		_lockManager = lockManager;
	}

	public Task<ILock> TryLock(Guid classId, CancellationToken ct = default)
	{
		return _lockManager.TryAcquire($"products-facet-classifier.class.{classId}", cancellationToken: ct);
	}
}
