// Stand-in for the Khaos.Avalanche streaming library: batches, flattening and a batch sink run.
using Core.AsyncEnumerableExtensions;

namespace Khaos.Avalanche;

public static class EnumerableExtensions
{
	public static IEnumerable<T[]> Batch<T>(this IEnumerable<T> source, int size) => source.Chunk(size);

	public static IAsyncEnumerable<IReadOnlyList<T>> Batch<T>(this IAsyncEnumerable<T> source, int size = 500,
		CancellationToken cancellationToken = default) => source.BatchAsync(size, cancellationToken);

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
