// Stand-in for the maker's Core.Contracts library: one page of items with the count of all matches.
using System.Collections.Immutable;

namespace Core.Contracts;

public sealed record PageableReadOnlyCollection<T>
{
	public static PageableReadOnlyCollection<T> Empty { get; } = new();

	public PageableReadOnlyCollection() { }

	public PageableReadOnlyCollection(long totalCount, IEnumerable<T> items)
	{
		TotalCount = (uint) totalCount;
		Items = items.ToImmutableArray();
	}

	/// <summary>Matches over all pages, not only this one.</summary>
	public uint TotalCount { get; init; }

	public IReadOnlyCollection<T> Items { get; init; } = ImmutableArray<T>.Empty;
}
