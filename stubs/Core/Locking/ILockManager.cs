// Stand-in for the maker's Core.Locking library: named locks, one holder a key.
namespace Core.Locking;

public interface ILockManager
{
	/// <summary>
	/// Waits a bounded time for the key, then throws
	/// <see cref="Abstractions.LockNotAcquiredException"/>. Disposing the lock frees the key.
	/// </summary>
	Task<ILock> TryAcquire(string key, CancellationToken cancellationToken = default);

	/// <summary>Whether someone holds the key now; it takes nothing.</summary>
	Task<bool> IsLocked(string key);
}

public interface ILock : IDisposable;
