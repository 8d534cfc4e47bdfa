// Stand-in for Google.Cloud.BigQuery.V2's BigQueryClient: warehouse queries run on PostgreSQL (dataset = schema, project = database).
using System.Text;
using System.Text.RegularExpressions;
using Npgsql;

namespace Google.Cloud.BigQuery.V2;

public sealed class BigQueryClient(string connectionString)
{
	readonly NpgsqlDataSource _dataSource = NpgsqlDataSource.Create(connectionString);

	public async Task<BigQueryResults> ExecuteQueryAsync(
		string sql,
		IEnumerable<BigQueryParameter> parameters,
		QueryOptions queryOptions = null,
		GetQueryResultsOptions resultsOptions = null,
		CancellationToken cancellationToken = default)
	{
		await using var connection = await _dataSource.OpenConnectionAsync(cancellationToken);
		await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
		await using var command = new NpgsqlCommand(ToPostgres(sql), connection, transaction);
		foreach (var parameter in parameters ?? [])
			command.Parameters.Add(parameter.ToNpgsql());

		var rows = new List<BigQueryRow>();
		int affected;
		await using (var reader = await command.ExecuteReaderAsync(cancellationToken))
		{
			do
				while (await reader.ReadAsync(cancellationToken))
					rows.Add(BigQueryRow.Read(reader));
			while (await reader.NextResultAsync(cancellationToken));
			affected = reader.RecordsAffected;
		}
		await transaction.CommitAsync(cancellationToken);

		return new BigQueryResults(rows, IsDml.IsMatch(sql) ? affected : null);
	}

	/// <summary>One insert a row, all in one transaction.</summary>
	public async Task InsertRowsAsync(string datasetId, string tableId, IEnumerable<BigQueryInsertRow> rows,
		CancellationToken cancellationToken = default)
	{
		await using var connection = await _dataSource.OpenConnectionAsync(cancellationToken);
		await using var batch = new NpgsqlBatch(connection);
		foreach (var row in rows)
		{
			var values = row.ToList();
			var command = new NpgsqlBatchCommand(
				$"insert into {datasetId}.{tableId} ({string.Join(", ", values.Select(v => v.Key))}) " +
				$"values ({string.Join(", ", values.Select((_, i) => $"${i + 1}"))})");
			foreach (var (_, value) in values)
				command.Parameters.Add(new NpgsqlParameter { Value = value ?? DBNull.Value });
			batch.BatchCommands.Add(command);
		}
		if (batch.BatchCommands.Count > 0)
			await batch.ExecuteNonQueryAsync(cancellationToken);
	}

	/// <summary>
	/// Creates the warehouse's schemas, tables and views where missing (warehouse.sql, with
	/// {dataset} and {audit_dataset} put in). Safe to run at every start.
	/// </summary>
	public async Task ApplyWarehouseDdlAsync(string dataset, string auditDataset, CancellationToken cancellationToken = default)
	{
		await using var stream = typeof(BigQueryClient).Assembly.GetManifestResourceStream("Stubs.BigQuery.warehouse.sql")!;
		var ddl = (await new StreamReader(stream).ReadToEndAsync(cancellationToken))
			.Replace("{dataset}", dataset)
			.Replace("{audit_dataset}", auditDataset);

		await using var connection = await _dataSource.OpenConnectionAsync(cancellationToken);
		await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
		await using var command = new NpgsqlCommand(ddl, connection, transaction);
		await command.ExecuteNonQueryAsync(cancellationToken);
		await transaction.CommitAsync(cancellationToken);
	}

	static readonly Regex Literal = new(@"'(?:[^'\\]|\\.)*'", RegexOptions.Singleline);
	static readonly Regex IsDml = new(@"^\s*(update|insert|delete|merge)\b", RegexOptions.IgnoreCase);
	static readonly Regex InUnnest = new(@"\bin\s+unnest\s*\(", RegexOptions.IgnoreCase);
	static readonly Regex ArrayLength = new(@"\barray_length\s*\(", RegexOptions.IgnoreCase);
	static readonly Regex SortDirection = new(@"\b(asc|desc)\b(?!\s+nulls\b)", RegexOptions.IgnoreCase);
	static readonly Regex UpdateSet = new(@"^(\s*update\s+\S+(?:\s+(?!set\b)\w+)?\s+set\b)(.*?)(?=\bfrom\b|\bwhere\b|$)",
		RegexOptions.IgnoreCase | RegexOptions.Singleline);
	static readonly Regex QualifiedTarget = new(@"(^|,)(\s*)\w+\.(\w+\s*=)");
	static readonly Regex CreateOrReplace = new(@"^\s*create\s+or\s+replace\s+table\s+(\S+)\s+as\b(.*?);?\s*$",
		RegexOptions.IgnoreCase | RegexOptions.Singleline);

	/// <summary>
	/// Rewrites the BigQuery forms the code uses: 'x\'y' to E'x\'y', `t` to "t", x in unnest(a) to
	/// x = any(a), array_length(a) to cardinality(a), asc/desc to BigQuery's null order (nulls first
	/// in asc, last in desc), update's set t.col to set col, and create or
	/// replace table T as Q to Q kept aside, T dropped, T created from it (so Q may read T).
	/// </summary>
	internal static string ToPostgres(string sql)
	{
		var result = new StringBuilder();
		var at = 0;
		foreach (Match literal in Literal.Matches(sql))
		{
			result.Append(RewriteCode(sql[at..literal.Index]))
				.Append(literal.Value.Contains('\\') ? "E" : "")
				.Append(literal.Value);
			at = literal.Index + literal.Length;
		}
		sql = result.Append(RewriteCode(sql[at..])).ToString();

		sql = UpdateSet.Replace(sql, m => m.Groups[1].Value + QualifiedTarget.Replace(m.Groups[2].Value, "$1$2$3"));
		return CreateOrReplace.Replace(sql, m =>
			$"create temp table bq_replacement as {m.Groups[2].Value};\n" +
			$"drop table if exists {m.Groups[1].Value};\n" +
			$"create table {m.Groups[1].Value} as table bq_replacement;\n" +
			"drop table bq_replacement");
	}

	static string RewriteCode(string code) =>
		SortDirection.Replace(
			ArrayLength.Replace(InUnnest.Replace(code.Replace('`', '"'), "= any("), "cardinality("),
			m => m.Value + (m.Value.Equals("asc", StringComparison.OrdinalIgnoreCase) ? " nulls first" : " nulls last"));
}
