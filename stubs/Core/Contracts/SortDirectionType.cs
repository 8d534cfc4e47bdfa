// Stand-in for the maker's Core.Contracts library: the direction of a sort, under every name callers use.
namespace Core.Contracts;

public enum SortDirectionType
{
	None = 0,
	Unknown = None,
	Unspecified = None,
	NoSort = None,
	Default = None,
	Asc = 1,
	Ascending = Asc,
	Desc = 2,
	Descending = Desc,
}
