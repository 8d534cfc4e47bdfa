// Stand-in for the maker's Core.Contracts library: a cast written as a call, e.g. request.As<IPageableRequest>().
namespace Core.Contracts;

public static class CastExtensions
{
	public static T As<T>(this object value) => (T) value;
}
