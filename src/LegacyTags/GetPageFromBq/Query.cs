/*
 * Reads one page of a facet selection's legacy tags from BigQuery, with id, name and facets count
 * per row. The filter and sort clauses are spliced into the SQL text, while limit and offset go in
 * as named Int64 parameters. CreateResultElement turns each returned row into a ResultElement.
 */
using Core.Contracts;
using Google.Cloud.BigQuery.V2;
using Microsoft.Extensions.Options;

namespace Platform.Products.FacetClassifier.LegacyTags.GetPageFromBq;

public record Query(
    Guid FacetSelectionId,
    string? NameContains,
    SortType SortBy,
    SortDirectionType SortDirection,
    long Offset,
    long Limit) : IRequest<IReadOnlyCollection<ResultElement>>;

public sealed class QueryHandler : IRequestHandler<Query, IReadOnlyCollection<ResultElement>>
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

    public async Task<IReadOnlyCollection<ResultElement>> Handle(
        Query request,
        CancellationToken cancellationToken)
    {
        var nameConditionExp = request.NameContains is null
            ? string.Empty
            : $"where w.name like '%{request.NameContains.EscapeForBq()}%'";

        var sortOrderExp = request.SortDirection is SortDirectionType.Ascending ? "asc" : "desc";
        // Only SortType.Name adds an order by. Any other value leaves the clause empty and
        // sortOrderExp unused, so row order is then left to BigQuery.
        var orderByExp = request.SortBy is SortType.Name
            ? $"order by w.name {sortOrderExp}"
            : string.Empty;

        // The @limit and @offset placeholders bind by name to the parameters below. With offset 40
        // and limit 20, the query returns rows 41 to 60 of the filtered set.
        var query = $"""
            select w.tag_id, w.name, w.facets_count
            from {_bqOptions.DatasetName}.facet_selection_{request.FacetSelectionId:N}_legacy_tags w
            {nameConditionExp}
            {orderByExp}
            limit @limit offset @offset
            """;

        return await (await _client.ExecuteQueryAsync(
                query,
                new[]
                {
                    new BigQueryParameter("offset", BigQueryDbType.Int64, request.Offset),
                    new BigQueryParameter("limit", BigQueryDbType.Int64, request.Limit)
                },
                cancellationToken: cancellationToken))
            .GetRowsAsync()
            .Select(CreateResultElement)
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// A null tag_id becomes Guid.Empty and a null name becomes a fixed placeholder label, so rows
    /// with no tag still map. facets_count is cast straight to long.
    /// </summary>
    private ResultElement CreateResultElement(BigQueryRow row)
    {
        return new ResultElement(
            Guid.Parse((string?)row["tag_id"] ?? Guid.Empty.ToString()),
            (string?)row["name"] ?? "без тегов",
            (long)row["facets_count"]);
    }
}

/// <summary>
/// This page row shape belongs to this query's namespace, apart from the GetPage record of the same
/// name.
/// </summary>
public record ResultElement(
    Guid Id,
    string Name,
    long FacetsCount);
