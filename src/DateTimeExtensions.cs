/*
 * Calendar helpers over DateTimeOffset: Trim zeroes every field below the chosen precision and
 * keeps the original offset, while EnumerateAllHoursTo lazily yields hourly points counted from
 * start.
 */
using Core.Extensions;

namespace Platform.Products.FacetClassifier;

public static class DateTimeExtensions
{
	public static DateTimeOffset Trim(this DateTimeOffset dt, DateTimePrecision precision) => precision switch
	{
		DateTimePrecision.Second => new(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second, 0, dt.Offset),
		DateTimePrecision.Minute => new(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, 0, 0, dt.Offset),
		DateTimePrecision.Hour => new(dt.Year, dt.Month, dt.Day, dt.Hour, 0, 0, 0, dt.Offset),
		DateTimePrecision.Day => new(dt.Year, dt.Month, dt.Day, 0, 0, 0, 0, dt.Offset),
		DateTimePrecision.Month => new(dt.Year, dt.Month, 1, 0, 0, 0, 0, dt.Offset),
		DateTimePrecision.Year => new(dt.Year, 1, 1, 0, 0, 0, 0, dt.Offset),
		_ => throw new ArgumentOutOfRangeException(nameof(precision)),
	};

	public static IEnumerable<DateTimeOffset> EnumerateAllHoursTo(this DateTimeOffset start, DateTimeOffset end, bool includeLastFraction = false, double lastFractionThreshold = 0)
	{
		if (end < start)
			throw new ArgumentException("Start date is greater than the end date.", nameof(end));

		var timeSpan = end - start;
		var hours = (int)Math.Truncate(timeSpan.TotalHours);

		// Example: 10:00 to 12:40 gives 2 whole hours (10:00, 11:00); the 0.67-hour remainder adds
		// 12:00 only if it exceeds the threshold, so threshold 0 counts any remainder.
		if (includeLastFraction && (timeSpan.TotalHours - hours) > lastFractionThreshold)
			hours++;


		// Points are start plus whole hours and are not aligned to hour boundaries; equal start
		// and end yield an empty sequence.
		return Enumerable.Range(0, hours)
			.Select(hour => start + TimeSpan.FromHours(hour));
	}
}
