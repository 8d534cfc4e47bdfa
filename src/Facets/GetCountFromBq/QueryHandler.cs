/*
 * Counts the rows of a BigQuery table in the configured dataset that match the request's filters.
 * The handler builds a WHERE clause from the filters with WhereQuery. It puts that clause and a
 * backtick-quoted table name into the SQL text, runs the query with an empty parameter list, and
 * reads the one count column back.
 */
using Google.Cloud.BigQuery.V2;
using MediatR;
using Microsoft.Extensions.Options;

namespace Platform.Products.FacetClassifier.Facets.GetCountFromBq;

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

    public async Task<long> Handle(Query request, CancellationToken cancellationToken)
    {   
        var where = new WhereQuery().GetQuery(
            request.LanguageId,
            request.LocalityId,
            request.NameContains,
            request.BrandId,
            request.TagId,
            request.OnlyWithConflicts,
            request.Ids);
               
        // count(*) without GROUP BY returns exactly one row, so SingleAsync gets its single
        // element; it would throw if there were zero rows or more than one.
        return await (await _client
                    .ExecuteQueryAsync(
                        $"select count(*) as count from {_bqOptions.DatasetName}.{QuoteIdentifier(request.TableName)} {where}",
                        new List<BigQueryParameter>(), cancellationToken: cancellationToken))
                .GetRowsAsync()
            .Select(x => (long)x["count"])
            .SingleAsync(cancellationToken);
    }

    /// <summary>
    /// Removes every backslash and backtick, then wraps what remains in backticks. For example, a`b
    /// becomes `ab`, and a null name becomes a pair of empty backticks.
    /// </summary>
    private static string QuoteIdentifier(string identifier) =>
        $"`{identifier?.Replace("\\", string.Empty).Replace("`", string.Empty)}`";
}
