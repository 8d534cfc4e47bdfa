// Stand-in for the maker's Core.Locking library: locks held in this process's memory.
using System.Collections.Concurrent;
using Core.Locking.Abstractions;

namespace Core.Locking;

public sealed class InMemoryLockManager : ILockManager
{
	static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

	readonly ConcurrentDictionary<string, SemaphoreSlim> _keys = new();

	public async Task<ILock> TryAcquire(string key, CancellationToken cancellationToken = default)
	{
		var semaphore = _keys.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));

		if (!await semaphore.WaitAsync(Wait, cancellationToken))
			throw new LockNotAcquiredException($"Lock {key} is held by another", key);

		return new Lock(semaphore);
	}

	public Task<bool> IsLocked(string key) =>
		Task.FromResult(_keys.TryGetValue(key, out var semaphore) && semaphore.CurrentCount == 0);

	sealed class Lock(SemaphoreSlim semaphore) : ILock
	{
		int _released;

		public void Dispose()
		{
			if (Interlocked.Exchange(ref _released, 1) == 0)
				semaphore.Release();
		}
	}
}
