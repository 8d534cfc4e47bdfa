// Stand-in for the maker's Core.Locking library: a lock that could not be had in time.
namespace Core.Locking.Abstractions;

public class LockNotAcquiredException : Exception
{
	public LockNotAcquiredException(string message, string key) : base(message) => Key = key;

	public string Key { get; }
}
