/*
 * Fetches the names of many brands in one warehouse query, matching the ids through an array
 * parameter, and returns one IdName per row found, so unknown ids simply produce no entry.
 */
using Core.Contracts;
using Google.Cloud.BigQuery.V2;
using MediatR;
using Microsoft.Extensions.Options;

namespace Platform.Products.FacetClassifier.Brands.GetList;

public sealed class QueryHandler(BigQueryClient client, IOptions<BqOptions> bqOptions)
    : IRequestHandler<Query, IReadOnlyCollection<IdName>>
{
    public async Task<IReadOnlyCollection<IdName>> Handle(Query request, CancellationToken cancellationToken)
    {
        // Brand ids are kept in the warehouse as 32 hex digits without hyphens.
        var results = await client.ExecuteQueryAsync(
            $"select brand_id, brand_name from {bqOptions.Value.Project}.platforms_view.brand_view where brand_id in unnest(@ids)",
            [new BigQueryParameter("ids", BigQueryDbType.Array, request.Ids.Select(id => id.ToString("N")).ToArray())],
            cancellationToken: cancellationToken);

        // Each brand_id is parsed back into a Guid, and rows keep the order the query returns them
        // in, not the order of Ids.
        return await results.GetRowsAsync()
            .Select(row => new IdName { Id = Guid.Parse((string)row["brand_id"]), Name = (string)row["brand_name"] })
            .ToListAsync(cancellationToken);
    }
}
