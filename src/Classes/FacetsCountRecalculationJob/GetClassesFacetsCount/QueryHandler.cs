/*
 * Counts facets per class in BigQuery and streams each count as a Class value. Handle awaits the
 * query job and then returns a lazy sequence. That sequence reads result rows page by page only
 * while the caller enumerates it. The same cancellation token covers both the query call and the
 * row reading.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Google.Cloud.BigQuery.V2;
using MediatR;
using Microsoft.Extensions.Options;

namespace Platform.Products.FacetClassifier.Classes.FacetsCountRecalculationJob.GetClassesFacetsCount;

public class QueryHandler(BigQueryClient client, IOptions<BqOptions> bqOptions)
    : IRequestHandler<Query, IAsyncEnumerable<Class>>
{
    private readonly BqOptions _bqOptions = bqOptions.Value;

    public async Task<IAsyncEnumerable<Class>> Handle(Query request, CancellationToken cancellationToken)
    {
        // The query takes no parameters, and rows are fetched in pages of 10000 as enumeration
        // moves forward.
        var queryResult = await client.ExecuteQueryAsync(
            GetQuery(),
            [],
            queryOptions: new QueryOptions(),
            resultsOptions: new GetQueryResultsOptions { PageSize = 10000 },
            cancellationToken: cancellationToken);

        return GetEnumerable(queryResult, cancellationToken);
    }

    private async IAsyncEnumerable<Class> GetEnumerable(BigQueryResults queryResult,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        await using var enumerator = queryResult.GetRowsAsync().WithCancellation(cancellationToken).GetAsyncEnumerator();
        while (await enumerator.MoveNextAsync())
        {
            var row = enumerator.Current;
            // class_id is read as a string and parsed, so a value that is not a Guid throws
            // FormatException partway through the stream.
            yield return new Class(Guid.Parse((string)row["class_id"]), (long)row["facets_count"]);
        }
    }

    private string GetQuery()
    {
        // Rows with a null class_id are left out, and the grouping yields one row per class.
        return $"""

                SELECT class_id, count(id) as facets_count FROM {_bqOptions.DatasetName}.facets
                where class_id is not null
                group by class_id
                """;
    }
}
