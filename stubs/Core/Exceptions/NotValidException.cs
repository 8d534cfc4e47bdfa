// Stand-in for the maker's Core.Exceptions library: the request breaks a rule; the message names it.
namespace Core.Exceptions;

public class NotValidException : Exception
{
	public NotValidException(string message) : base(message) { }
}
