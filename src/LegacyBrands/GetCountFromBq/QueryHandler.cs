/*
 * Counts the rows of a per-selection BigQuery legacy brands table, optionally only those whose
 * name contains a given substring. The table name joins the configured dataset with the selection
 * id in N format, 32 hex digits without hyphens, while the substring is bound as a parameter.
 */
using Google.Cloud.BigQuery.V2;
using Khaos.Avalanche.BigQuery;
using MediatR;
using Microsoft.Extensions.Options;
using static System.Linq.AsyncEnumerable;

namespace Platform.Products.FacetClassifier.LegacyBrands.GetCountFromBq;

public sealed class QueryHandler : IRequestHandler<Query, long>
{
	private readonly BigQueryClient _client;
	private readonly BqOptions _bqOptions;

	public QueryHandler(BigQueryClient client, IOptions<BqOptions> bqOptions)
	{
		_client = client;
		_bqOptions = bqOptions.Value;
	}

	public async Task<long> Handle(Query request, CancellationToken cancellationToken)
	{
		var whereBlock = request.NameContains is null
			? string.Empty
			: "where name like concat('%', @nameContains, '%')";

		var sql = $"""
		select count(*) as count 
		from {_bqOptions.DatasetName}.facet_selection_{request.FacetSelectionId:N}_legacy_brands
		{whereBlock}
		""";

		var parameters = new List<BigQueryParameter>();

		if (request.NameContains is not null)
			parameters.Add(new BigQueryParameter("nameContains", BigQueryDbType.String, request.NameContains));

		var response = await _client.ExecuteQueryAsync(sql, parameters, cancellationToken: cancellationToken);

		// SingleAsync expects exactly one row, which an ungrouped count(*) returns, and the cast
		// assumes a non-null count.
		return await response.GetRowsAsync().Select(x => (long)x["count"]!).SingleAsync(cancellationToken);
	}
}
