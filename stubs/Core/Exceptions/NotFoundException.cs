// Stand-in for the maker's Core.Exceptions library: the thing asked for does not exist.
namespace Core.Exceptions;

public class NotFoundException : Exception
{
	public NotFoundException() : base("Not found") { }
}
