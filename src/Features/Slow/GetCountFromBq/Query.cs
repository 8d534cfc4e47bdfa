using Google.Cloud.BigQuery.V2;
using MediatR;
using Microsoft.Extensions.Options;

namespace Platform.Products.FacetClassifier.Features.Slow.GetCountFromBq;

/// <summary>
/// This query returns a count of features in BigQuery for Fast Feature Classifier Demo.
/// </summary>
/// <param name="FacetSelectionId">
/// The id of the facet selection from which all the facets were taken.
/// </param>
/// <param name="NameContains">
/// The pattern the feature name should contain.
/// All the returned results will contain it.
/// If the parameter is <see langword="null" />, all the results will be returned.
/// </param>
public record Query(
        Guid FacetSelectionId,
        string? NameContains)
    : IRequest<long>;

public sealed class QueryHandler : IRequestHandler<Query, long>
{
    private readonly BigQueryClient _client;
    private readonly BqOptions _bqOptions;

    public QueryHandler(BigQueryClient client, IOptions<BqOptions> bqOptions)
    {
        _client = client;
        _bqOptions = bqOptions.Value;
    }

    public async Task<long> Handle(
        Query request,
        CancellationToken cancellationToken)
    {
        // This must build the same filter as the page query, so the count matches the pages. A
        // null value means no filter.
        var whereClause = request.NameContains is null
            ? string.Empty
            : $"where feature like '%{request.NameContains.EscapeForBq()}%'";

        // The table name follows the page query, with the GUID in "N" format.
        var query = $@"select count(*) as count from {_bqOptions.DatasetName}.facet_selection_{request.FacetSelectionId:N}_features {whereClause}";

        var bigQueryResults = await _client.ExecuteQueryAsync(query, Array.Empty<BigQueryParameter>(), cancellationToken: cancellationToken);

        // count(*) without grouping returns exactly one row, so SingleAsync always gets one value.
        return await bigQueryResults.GetRowsAsync().Select(x => (long) x["count"])
            .SingleAsync(cancellationToken);
    }
}
