// Stand-in for the Cassandra tables of class infos: an in-memory table keeping the latest row written per key.
using System.Collections.Concurrent;

namespace Stubs.Cassandra;

public sealed class InMemoryTable<TKey, TRow>
{
	readonly ConcurrentDictionary<TKey, TRow> _rows = new();

	/// <summary>
	/// A later write for the same key replaces the earlier one.
	/// </summary>
	public void Write(TKey key, TRow row) => _rows[key] = row;

	/// <summary>
	/// Rows of the keys that have one; keys never written are skipped.
	/// </summary>
	public IReadOnlyCollection<TRow> Read(IEnumerable<TKey> keys) =>
		keys.Distinct()
			.Select(key => _rows.TryGetValue(key, out var row) ? (true, row) : (false, default))
			.Where(x => x.Item1)
			.Select(x => x.Item2)
			.ToArray();
}
