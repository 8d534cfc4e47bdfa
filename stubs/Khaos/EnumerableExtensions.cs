// Stand-in for the Khaos.Avalanche streaming library: batches, flattening and a batch sink run.
using System.Runtime.CompilerServices;

namespace Khaos.Avalanche;

public static class EnumerableExtensions
{
	public static IEnumerable<T[]> Batch<T>(this IEnumerable<T> source, int size) => source.Chunk(size);

	public static async IAsyncEnumerable<IReadOnlyList<T>> Batch<T>(this IAsyncEnumerable<T> source, int size = 500,
		[EnumeratorCancellation] CancellationToken cancellationToken = default)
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

	public static IEnumerable<T> Flatten<T>(this IEnumerable<IEnumerable<T>> source) => source.SelectMany(items => items);

	/// <summary>Nothing is read until the returned flow is run.</summary>
	public static Flow SinkInto<T>(this IAsyncEnumerable<IReadOnlyList<T>> batches, ISink<T> sink) => new(async cancellationToken =>
	{
		await foreach (var batch in batches.WithCancellation(cancellationToken))
			await sink.Write(batch, cancellationToken);
	});
}

/// <summary>Where batches end up.</summary>
public interface ISink<in T>
{
	Task Write(IReadOnlyList<T> batch, CancellationToken cancellationToken);
}

public sealed class Flow(Func<CancellationToken, Task> run)
{
	public Task Run(CancellationToken cancellationToken) => run(cancellationToken);
}
