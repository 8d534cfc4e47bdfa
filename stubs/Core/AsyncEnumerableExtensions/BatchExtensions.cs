// Stand-in for the maker's Core.AsyncEnumerableExtensions library: an async sequence cut into batches.
namespace Core.AsyncEnumerableExtensions;

public static class BatchExtensions
{
	/// <summary>Batches of <paramref name="size"/> items; the last one may be shorter.</summary>
	public static async IAsyncEnumerable<IReadOnlyList<T>> BatchAsync<T>(
		this IAsyncEnumerable<T> source,
		int size,
		[System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
	{
		var batch = new List<T>(size);
		await foreach (var item in source.WithCancellation(cancellationToken))
		{
			batch.Add(item);
			if (batch.Count < size)
				continue;
			yield return batch;
			batch = new List<T>(size);
		}

		if (batch.Count > 0)
			yield return batch;
	}
}
