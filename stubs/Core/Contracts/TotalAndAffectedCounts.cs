// Stand-in for the maker's Core.Contracts library: how many rows a change concerned and how many it changed.
namespace Core.Contracts;

public record TotalAndAffectedCounts
{
	public uint TotalCount { get; init; }
	public uint AffectedCount { get; init; }
}
