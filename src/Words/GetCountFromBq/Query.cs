/*
 * Counts the rows of a facet selection's words table in BigQuery, optionally only those whose word
 * contains a given text, using the same steps as the legacy-tag count.
 */
using Google.Cloud.BigQuery.V2;
using Microsoft.Extensions.Options;

namespace Platform.Products.FacetClassifier.Words.GetCountFromBq;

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
        // The filter tests the word column. A null NameContains counts the whole table; otherwise
        // the escaped text is wrapped in % wildcards.
        var nameConditionExp = request.NameContains is null
            ? string.Empty
            : $"where word like '%{request.NameContains.EscapeForBq()}%'";

        var query = $"""
            select count(*) as count 
            from {_bqOptions.DatasetName}.facet_selection_{request.FacetSelectionId:N}_words 
            {nameConditionExp}
            """;

        // The single count(*) row is read as long through SingleAsync, which fails unless exactly
        // one row comes back.
        return await (await _client.ExecuteQueryAsync(
                query,
                Array.Empty<BigQueryParameter>(),
                cancellationToken: cancellationToken))
            .GetRowsAsync()
            .Select(x => (long)x["count"])
            .SingleAsync(cancellationToken);
    }
}
