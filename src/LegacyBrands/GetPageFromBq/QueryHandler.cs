/*
 * Reads one page of a facet selection's legacy brands from a per-selection BigQuery table and maps
 * each row to a ResultElement. The dataset and the selection id in N format are spliced into the
 * table name, while offset, limit and the optional name substring are bound as parameters. The
 * rows are gathered into a list.
 */
using Google.Cloud.BigQuery.V2;
using Khaos.Avalanche.BigQuery;
using MediatR;
using Microsoft.Extensions.Options;
using static System.Linq.AsyncEnumerable;

namespace Platform.Products.FacetClassifier.LegacyBrands.GetPageFromBq;

public sealed class QueryHandler : IRequestHandler<Query, IReadOnlyCollection<ResultElement>>
{
	private readonly BigQueryClient _client;
	private readonly BqOptions _bqOptions;

	public QueryHandler(BigQueryClient client, IOptions<BqOptions> bqOptions)
	{
		_client = client;
		_bqOptions = bqOptions.Value;
	}

	public async Task<IReadOnlyCollection<ResultElement>> Handle(Query request, CancellationToken cancellationToken)
	{
		// With no filter, neither the where clause nor the nameContains parameter is added, so the
		// two stay in step.
		var whereBlock = request.NameContains is null
			? string.Empty
			: "where w.name like concat('%', @nameContains, '%')";

		var sortDirection = request.SortDirection == Core.Contracts.SortDirectionType.Asc
			? "asc"
			: "desc";

		// Only SortType.Name adds an order by, so any other sort leaves row order, and which rows
		// fall in a page, unspecified.
		var orderByBlock = request.SortBy == SortType.Name
			? "order by w.name " + sortDirection
			: string.Empty;

		var sql = $"""

		select w.brand_id, w.name, w.facets_count
		from {_bqOptions.DatasetName}.facet_selection_{request.FacetSelectionId:N}_legacy_brands w
		{whereBlock}
		{orderByBlock}
		limit @limit offset @offset
		""";

		var parameters = new List<BigQueryParameter>
		{
			new BigQueryParameter("offset", BigQueryDbType.Int64, request.Offset),
			new BigQueryParameter("limit", BigQueryDbType.Int64, request.Limit),
		};

		if (request.NameContains is not null)
			parameters.Add(new BigQueryParameter("nameContains", BigQueryDbType.String, request.NameContains));

		var response = await _client.ExecuteQueryAsync(sql,
			parameters,
			cancellationToken: cancellationToken);

		// A null brand_id becomes Guid.Empty and a null name a fixed placeholder, while
		// facets_count is cast as non-null.
		static ResultElement CreateResultElement(BigQueryRow row) => new(
			Guid.Parse((string?)row["brand_id"] ?? Guid.Empty.ToString()),
			(string?)row["name"] ?? "без бренда",
			(long)row["facets_count"]!);

		return await response.GetRowsAsync().Select(CreateResultElement).ToListAsync(cancellationToken);
	}
}
