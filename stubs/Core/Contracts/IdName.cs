// Stand-in for the maker's Core.Contracts library: an id with its display name.
namespace Core.Contracts;

public record IdName
{
	public Guid Id { get; init; }
	public string Name { get; init; }
}

public record IdName<T>
{
	public T Id { get; init; }
	public string Name { get; init; }
}
