// Stand-in for the maker's Core.Extensions library: flattening and a full outer join of sequences.
using System.Runtime.CompilerServices;

namespace Core.Extensions;

public static class EnumerableExtensions
{
	public static IEnumerable<T> Flatten<T>(this IEnumerable<IEnumerable<T>> source) =>
		source.SelectMany(items => items);

	public static async IAsyncEnumerable<T> Flatten<T>(
		this IAsyncEnumerable<IEnumerable<T>> source,
		[EnumeratorCancellation] CancellationToken cancellationToken = default)
	{
		await foreach (var items in source.WithCancellation(cancellationToken))
			foreach (var item in items)
				yield return item;
	}

	/// <summary>
	/// Every key of either side, left keys first; a side with no element for a key gives its
	/// default. Elements sharing a key on both sides are paired each with each.
	/// </summary>
	public static IEnumerable<TResult> FullOuterJoin<TLeft, TRight, TKey, TResult>(
		this IEnumerable<TLeft> left,
		IEnumerable<TRight> right,
		Func<TLeft, TKey> leftKey,
		Func<TRight, TKey> rightKey,
		Func<TLeft, TRight, TKey, TResult> resultSelector)
	{
		var leftLookup = left.ToLookup(leftKey);
		var rightLookup = right.ToLookup(rightKey);

		return leftLookup.Select(g => g.Key)
			.Union(rightLookup.Select(g => g.Key))
			.SelectMany(key =>
				from l in leftLookup[key].DefaultIfEmpty()
				from r in rightLookup[key].DefaultIfEmpty()
				select resultSelector(l, r, key));
	}
}
