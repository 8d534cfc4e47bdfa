/*
 * Answers the suggestions query by assembling a where clause from the optional prefix and language
 * filters, each ending in " and ", trimming the final connector, then reading names from
 * word_suggestions in name order. Offset and limit go as typed Int64 parameters; the filters are
 * spliced into the text.
 */
using Google.Cloud.BigQuery.V2;
using MediatR;
using Microsoft.Extensions.Options;
using System.Text;

namespace Platform.Products.FacetClassifier.Words.GetSuggestionsFromBq;

public sealed class QueryHandler : IRequestHandler<Query, IReadOnlyCollection<string>>
{
	readonly BigQueryClient _client;
	readonly BqOptions _bqOptions;

	public QueryHandler(BigQueryClient client, IOptions<BqOptions> bqOptions)
	{
		_client = client;
		_bqOptions = bqOptions.Value;
	}

	public async Task<IReadOnlyCollection<string>> Handle(Query request, CancellationToken cancellationToken)
	{
		var sb = new StringBuilder();

		// The prefix is escaped for quotes, but % and _ inside it still act as LIKE wildcards. Both
		// sides are lowercased.
		if (!string.IsNullOrWhiteSpace(request.NameStartsWith))
			sb.Append($"(lower(name) like '{request.NameStartsWith.EscapeForBq().ToLowerInvariant()}%') and ");
		
		sb.AddLanguageIdFilter(request.LanguageId);
		// Needs a non-blank prefix or language id: e.g. "(language_id = 'en') and " loses its last
		// five characters; with neither, the builder is empty and Remove throws
		// ArgumentOutOfRangeException.
		sb.Remove(sb.Length - 5, 5); // remove last " and "

		var wheres = sb.ToString();
		
		var query = $@"
select name from {_bqOptions.DatasetName}.word_suggestions 
where {wheres}
order by name
limit @limit offset @offset";

		var bqResult = await _client.ExecuteQueryAsync(
			query,
			parameters: new BigQueryParameter[]
			{
				new("offset", BigQueryDbType.Int64, request.Offset),
				new("limit", BigQueryDbType.Int64, request.Limit),
			},
			cancellationToken: cancellationToken);

		// Each row contributes only its name column, collected into a list.
		return await bqResult.GetRowsAsync()
			.Select(row => (string)row["name"])
			.ToListAsync(cancellationToken);
	}
}
