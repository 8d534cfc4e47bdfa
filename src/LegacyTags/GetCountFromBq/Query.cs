/*
 * Counts the rows of a facet selection's legacy-tags table in BigQuery, optionally only those
 * whose name contains a given text. The handler builds the SQL text from the configured dataset
 * name and the selection id, runs it with no parameters and reads back the single count value.
 */
using Google.Cloud.BigQuery.V2;
using Microsoft.Extensions.Options;

namespace Platform.Products.FacetClassifier.LegacyTags.GetCountFromBq;

public record Query(
    Guid FacetSelectionId,
    string? NameContains) : IRequest<long>;

public sealed class QueryHandler : IRequestHandler<Query, long>
{
    private readonly BigQueryClient _client;
    private readonly BqOptions _bqOptions;

    public QueryHandler(
        BigQueryClient client,
        IOptions<BqOptions> bqOptions)
    {
        _client = client;
        _bqOptions = bqOptions.Value;
    }

    public async Task<long> Handle(
        Query request,
        CancellationToken cancellationToken)
    {
        // A null NameContains adds no where clause, so every row is counted. Otherwise the value
        // passes through EscapeForBq and sits between % wildcards, so "red" gives like '%red%'.
        var nameConditionExp = request.NameContains is null
            ? string.Empty
            : $"where name like '%{request.NameContains.EscapeForBq()}%'";

        // The N format writes the Guid as 32 hex digits with no hyphens, so each selection
        // resolves to its own table name.
        var query = $"""
            select count(*) as count 
            from {_bqOptions.DatasetName}.facet_selection_{request.FacetSelectionId:N}_legacy_tags
            {nameConditionExp}
            """;

        // count(*) with no group by yields exactly one row, which SingleAsync requires, and the
        // INT64 column is read as long.
        return await (await _client.ExecuteQueryAsync(
                query,
                Array.Empty<BigQueryParameter>(),
                cancellationToken: cancellationToken))
            .GetRowsAsync()
            .Select(x => (long)x["count"])
            .SingleAsync(cancellationToken);
    }
}
