// Stand-in for the maker's Core.Contracts library: a request sorted by a field of its own sort enum.
namespace Core.Contracts;

public interface ISortableRequest<T>
{
	T SortBy { get; }

	SortDirectionType SortDirection { get; }
}
