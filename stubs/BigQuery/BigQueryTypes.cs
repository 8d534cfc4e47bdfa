// Stand-in for Google.Cloud.BigQuery.V2: parameters, rows and results of a warehouse query.
using System.Collections;
using System.Globalization;
using Npgsql;
using NpgsqlTypes;

namespace Google.Cloud.BigQuery.V2;

/// <summary>
/// Only four types are here, unlike the library's enum, which also has others such as Float64, Bool
/// and Numeric.
/// </summary>
public enum BigQueryDbType { Int64, String, Timestamp, Array }

public sealed class BigQueryParameter(string name, BigQueryDbType type, object value)
{
	public string Name { get; } = name;
	public BigQueryDbType Type { get; } = type;
	public object Value { get; } = value;

	/// <summary>Arrays go as text[].</summary>
	internal NpgsqlParameter ToNpgsql() => new(Name, Type switch
	{
		BigQueryDbType.Int64 => NpgsqlDbType.Bigint,
		BigQueryDbType.String => NpgsqlDbType.Text,
		BigQueryDbType.Timestamp => NpgsqlDbType.TimestampTz,
		_ => NpgsqlDbType.Array | NpgsqlDbType.Text,
	}) { Value = Value ?? DBNull.Value };
}

/// <summary>
/// Carries no settings here, unlike the library's QueryOptions, which has options such as
/// UseLegacySql and DefaultDataset.
/// </summary>
public sealed class QueryOptions;

public sealed class GetQueryResultsOptions
{
	public int? PageSize { get; set; }
}

/// <summary>One row by column name, typed as the warehouse returns it: INT64 as long, FLOAT64 as
/// double, NUMERIC as BigQueryNumeric, arrays as arrays, NULL as null.</summary>
public sealed class BigQueryRow(IReadOnlyDictionary<string, object> values)
{
	public object this[string name] => values[name];

	internal static BigQueryRow Read(NpgsqlDataReader reader)
	{
		var values = new Dictionary<string, object>();
		for (var i = 0; i < reader.FieldCount; i++)
			values[reader.GetName(i)] = reader.GetValue(i) switch
			{
				DBNull => null,
				short value => (long)value,
				int value => (long)value,
				float value => (double)value,
				decimal value => new BigQueryNumeric(value),
				var value => value,
			};
		return new BigQueryRow(values);
	}
}

public sealed class BigQueryResults(IReadOnlyList<BigQueryRow> rows, long? numDmlAffectedRows)
{
	/// <summary>Null unless the query was DML.</summary>
	public long? NumDmlAffectedRows { get; } = numDmlAffectedRows;

	public IAsyncEnumerable<BigQueryRow> GetRowsAsync() => rows.ToAsyncEnumerable();
}

public sealed class BigQueryInsertRow : IEnumerable<KeyValuePair<string, object>>
{
	readonly Dictionary<string, object> _values = new();

	public void Add(string name, object value) => _values.Add(name, value);

	public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => _values.GetEnumerator();

	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public enum LossOfPrecisionHandling { Throw, Truncate }

/// <summary>NUMERIC: up to 9 digits after the point.</summary>
public readonly struct BigQueryNumeric(decimal value)
{
	const int Scale = 9;

	public static BigQueryNumeric FromDecimal(decimal value, LossOfPrecisionHandling handling)
	{
		var truncated = decimal.Round(value, Scale, MidpointRounding.ToZero);
		if (truncated != value && handling == LossOfPrecisionHandling.Throw)
			throw new ArgumentException($"{value} has more than {Scale} digits after the point", nameof(value));
		return new BigQueryNumeric(truncated);
	}

	public decimal ToDecimal(LossOfPrecisionHandling handling) => value;

	public override string ToString() => value.ToString(CultureInfo.InvariantCulture);
}
