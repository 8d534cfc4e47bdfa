using Core.Contracts;
using Google.Cloud.BigQuery.V2;
using MediatR;
using Microsoft.Extensions.Options;

namespace Platform.Products.FacetClassifier.Features.Slow.GetPageFromBq;

/// <summary>
/// This query returns a page for Fast Feature Classifier Demo.
/// The page is retrieved from BigQuery.
/// </summary>
/// <param name="FacetSelectionId">
/// The id of the facet selection from which all the facets were taken.
/// </param>
/// <param name="NameContains">
/// The pattern the feature name should contain.
/// All the returned results will contain it.
/// If the parameter is <see langword="null" />, all the results will be returned.
/// </param>
/// <param name="SortBy">
/// The property by which the results should be sorted. It can be either common facet count
/// (number of facets this feature was found in),
/// or exact phrase facet count (number of facets this feature was found in as an exact phrase).
/// If the parameter value is <see cref="SortType.CommonFacetCount" />,
/// the result is sorted by common facet count first and by whether the feature is an exact word second.
/// If the parameter value is <see cref="SortType.IsExactWord" />,
/// the result is sorted by exact phrase facet count first and by name second.
/// </param>
/// <param name="SortDirection">
/// The direction to sort the result with - ascending or descending.
/// </param>
/// <param name="Offset">
/// The number of results to skip before returning a chunk of results.
/// </param>
/// <param name="Limit">
/// The number of results to return.
/// </param>
public record Query(
        Guid FacetSelectionId,
        string? NameContains,
        SortType SortBy,
        SortDirectionType SortDirection,
        long Offset,
        long Limit)
    : IRequest<IReadOnlyCollection<ResultElement>>;

/// <summary>
/// Reads one page of features from the table of a single facet selection.
/// </summary>
public sealed class QueryHandler : IRequestHandler<Query, IReadOnlyCollection<ResultElement>>
{
    private readonly BigQueryClient _client;
    private readonly BqOptions _bqOptions;

    public QueryHandler(BigQueryClient client, IOptions<BqOptions> bqOptions)
    {
        _client = client;
        _bqOptions = bqOptions.Value;
    }

    public async Task<IReadOnlyCollection<ResultElement>> Handle(
        Query request,
        CancellationToken cancellationToken)
    {
        // A null NameContains adds no filter. An empty string still adds '%%', which matches every
        // non-null feature.
        var whereClause = request.NameContains is null
            ? string.Empty
            : $"where feature like '%{request.NameContains.EscapeForBq()}%'";

        // Any value other than Asc sorts descending.
        var sortDirection = request.SortDirection == SortDirectionType.Asc ? "asc" : "desc";

        // In both written orders, feature asc breaks ties last, so the same offset gives the same
        // rows. For IsExactWord, ties on the count fall straight to the name.
        var orderClause = request.SortBy switch
        {
            SortType.IsExactWord => "order by exact_word_facets_count " + sortDirection + ", feature asc",
            _ => "order by facets_count " + sortDirection + ", is_exact_word desc, feature asc"
        };

        // Each selection has its own table. The GUID uses the "N" format (32 hex digits, no
        // hyphens), so it can form part of a table name.
        var query = $@"
select feature, facets_count, is_exact_word, exact_word_facets_count
from {_bqOptions.DatasetName}.facet_selection_{request.FacetSelectionId:N}_features
{whereClause}
{orderClause}
limit @limit offset @offset";

        var bigQueryResults = await _client.ExecuteQueryAsync(
            query,
            new[]
            {
                new BigQueryParameter("offset", BigQueryDbType.Int64, request.Offset),
                new BigQueryParameter("limit", BigQueryDbType.Int64, request.Limit),
            },
            cancellationToken: cancellationToken);

        var rows = bigQueryResults.GetRowsAsync();

        // FacetsCount is filled from facets_count only for CommonFacetCount. Any other SortBy
        // fills it from exact_word_facets_count.
        return request.SortBy == SortType.CommonFacetCount
            ? await rows.Select(CreateResultElementForCommonCount).ToListAsync(cancellationToken)
            : await rows.Select(CreateResultElementForExactWordsCount).ToListAsync(cancellationToken);
    }

    private static ResultElement CreateResultElementForCommonCount(BigQueryRow row)
    {
        return new ResultElement(
            (string) row["feature"],
            (long) row["facets_count"],
            (bool) row["is_exact_word"]);
    }

    private static ResultElement CreateResultElementForExactWordsCount(BigQueryRow row)
    {
        return new ResultElement(
            (string) row["feature"],
            (long) row["exact_word_facets_count"],
            (bool) row["is_exact_word"]);
    }
}
