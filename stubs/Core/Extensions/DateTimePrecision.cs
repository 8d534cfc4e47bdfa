// Stand-in for the maker's Core.Extensions library: the unit a date and time is trimmed to.
namespace Core.Extensions;

public enum DateTimePrecision
{
	Second,
	Minute,
	Hour,
	Day,
	Month,
	Year,
}
