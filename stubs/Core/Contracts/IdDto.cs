// Stand-in for the maker's Core.Contracts library: a reference to an entity by its id alone.
namespace Core.Contracts;

public record IdDto
{
	public Guid Id { get; init; }
}

public record IdDto<T>
{
	public T Id { get; init; }
}
