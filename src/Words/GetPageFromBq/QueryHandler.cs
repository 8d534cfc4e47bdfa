/*
 * Answers the page query by building BigQuery SQL over two tables named after the facet selection,
 * joined on word, and mapping each row to a ResultElement. The name filter and sort order are
 * spliced into the text; only offset and limit are sent as typed parameters.
 */
using Core.Contracts;
using Google.Cloud.BigQuery.V2;
using MediatR;
using Microsoft.Extensions.Options;

namespace Platform.Products.FacetClassifier.Words.GetPageFromBq;

public sealed class QueryHandler : IRequestHandler<Query, IReadOnlyCollection<ResultElement>>
{
	readonly BigQueryClient _client;
	readonly BqOptions _bqOptions;

	public QueryHandler(BigQueryClient client, IOptions<BqOptions> bqOptions)
	{
		_client = client;
		_bqOptions = bqOptions.Value;
	}

	public async Task<IReadOnlyCollection<ResultElement>> Handle(Query request, CancellationToken cancellationToken)
	{
		// A null filter means no where clause; an empty string still yields like '%%', matching
		// every non-null word.
		var where = request.NameContains is null ? string.Empty : $"where w.word like '%{request.NameContains.EscapeForBq()}%'";
		var direction = request.SortDirection == SortDirectionType.Asc ? "asc" : "desc";
		// Unrecognised sort values fall back to the IndexedFacets order; ties break on the other
		// column, then on word ascending.
		var orderBy = request.SortBy switch
		{
			SortType.IndexedFacets => $"order by w.facets_count {direction}, wef.is_exact_feature desc, word asc",
			SortType.IsExactFeature => $"order by wef.is_exact_feature {direction}, w.facets_count desc, word asc",
			_ => $"order by w.facets_count {direction}, wef.is_exact_feature desc, word asc",
		};

		// The N format writes the Guid as 32 hex digits without hyphens, forming the per-selection
		// table names.
		var query = @$"
select w.word, w.facets_count, wef.is_exact_feature
from {_bqOptions.DatasetName}.facet_selection_{request.FacetSelectionId:N}_words w
join {_bqOptions.DatasetName}.facet_selection_{request.FacetSelectionId:N}_words_exact_features wef on wef.word = w.word
{where}
{orderBy}
limit @limit offset @offset";

		var bqResult = await _client.ExecuteQueryAsync(
			query,
			parameters: new BigQueryParameter[]
			{
				new("offset", BigQueryDbType.Int64, request.Offset),
				new("limit", BigQueryDbType.Int64, request.Limit),
			},
			cancellationToken: cancellationToken);

		return await bqResult.GetRowsAsync()
			.Select(CreateResultElement)
			.ToListAsync(cancellationToken);
	}

	/// <summary>
	/// Casts expect word as string, facets_count as INT64 and is_exact_feature as bool; a null
	/// count or flag makes its cast throw.
	/// </summary>
	static ResultElement CreateResultElement(BigQueryRow row) => new(
		(string)row["word"],
		(long)row["facets_count"],
		(bool)row["is_exact_feature"]);
}
