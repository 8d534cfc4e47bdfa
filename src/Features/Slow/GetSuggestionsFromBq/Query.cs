using System.Text;
using Google.Cloud.BigQuery.V2;
using Khaos.Avalanche.BigQuery;
using MediatR;
using Microsoft.Extensions.Options;

namespace Platform.Products.FacetClassifier.Features.Slow.GetSuggestionsFromBq;

/// <summary>
/// This query returns name suggestions for autocomplete.
/// Feature suggestions are retrieved from BigQuery.
/// </summary>
/// <param name="LanguageId">
/// The language the suggested feature names should be in.
/// </param>
/// <param name="NameStartsWith">
/// The characters the name should start with.
/// All the returned suggestions will start with this piece of text.
/// If the parameter is <see langword="null" /> or whitespace, all the suggestions will be returned.
/// </param>
/// <param name="Offset">
/// The number of suggestions to skip before returning a chunk of suggestions.
/// </param>
/// <param name="Limit">
/// The number of suggestions to return.
/// </param>
public record Query(string LanguageId, string? NameStartsWith, long Offset, long Limit)
    : IRequest<IReadOnlyCollection<string>>;

public sealed class QueryHandler : IRequestHandler<Query, IReadOnlyCollection<string>>
{
    private readonly BigQueryClient _client;
    private readonly BqOptions _bqOptions;

    public QueryHandler(BigQueryClient client, IOptions<BqOptions> bqOptions)
    {
        _client = client;
        _bqOptions = bqOptions.Value;
    }

    public async Task<IReadOnlyCollection<string>> Handle(
        Query request,
        CancellationToken cancellationToken)
    {
        var whereBuilder = new StringBuilder();
        
        if (!string.IsNullOrWhiteSpace(request.NameStartsWith))
        {
            // Only a prefix is matched, because the % wildcard is on the right only. The name and
            // the typed text are lowercased before matching, and the typed text is escaped before
            // going into the SQL text.
            whereBuilder.Append($"(lower(name) like '{request.NameStartsWith.EscapeForBq().ToLowerInvariant()}%') and ");
        }

        whereBuilder
            .AddLanguageIdFilter(request.LanguageId);

        // Each filter ends in " and ", which is five characters, and this drops the separator
        // after the last one. The last appended filter must end with it, or part of its condition
        // is cut off.
        whereBuilder.Remove(whereBuilder.Length - 5, 5);

        // Ordering by name gives paging a fixed order across calls.
        var query = $@"
select name from {_bqOptions.DatasetName}.feature_suggestions 
where {whereBuilder}
order by name
limit @limit offset @offset";

        // Offset and limit are passed as Int64 parameters rather than as SQL text.
        var bigQueryResults = await _client.ExecuteQueryAsync(
            query,
            new[]
            {
                new BigQueryParameter("offset", BigQueryDbType.Int64, request.Offset),
                new BigQueryParameter("limit", BigQueryDbType.Int64, request.Limit),
            },
            cancellationToken: cancellationToken);

        return await bigQueryResults.GetRowsAsync()
            .Select(row => (string) row["name"])
            .ToListAsync(cancellationToken);
    }
}
