// Stand-in for the maker's Core.Extensions library: null and blank checks written as calls.
namespace Core.Extensions;

public static class ObjectExtensions
{
	public static bool IsNull(this object value) => value is null;

	public static bool IsNotWhiteSpace(this string value) => !string.IsNullOrWhiteSpace(value);
}
