/*
 * Runs one BigQuery query over the dataset's facets table. It unnests each facet's features array
 * and keeps the distinct values that belong to the class and also appear in the request's feature
 * list. The class id is sent as 32 hex digits with no hyphens ("N" format). An empty feature list
 * matches nothing and returns an empty list.
 */
using Core.Extensions;
using Google.Cloud.BigQuery.V2;
using MediatR;
using Microsoft.Extensions.Options;
using Platform.Products.FacetClassifier.Classes.FacetSelectionBinding.FeaturesRecalculation.GetIntersectedFeaturesFromBq;

namespace Platform.Products.FacetClassifier.Classes.FacetSelectionBinding.FeaturesRecalculation.GetIntersectedFeaturesFromBq;


public sealed class QueryHandler : IRequestHandler<Query, IReadOnlyCollection<string>>
{
    private readonly BigQueryClient _client;
    private readonly BqOptions _options;

    public QueryHandler(BigQueryClient client, IOptions<BqOptions> options)
    {
        _client = client;
        _options = options.Value;
    }

    public async Task<IReadOnlyCollection<string>> Handle(Query request, CancellationToken cancellationToken)
    {
        // language=bq
        string sql = $@"
select distinct feature 
from {_options.DatasetName}.facets, unnest(features) as feature where class_id = @class_id and feature in unnest(@features)";
        
        var queryResult = await _client.ExecuteQueryAsync(
            sql,
            new BigQueryParameter[]
            {
                new BigQueryParameter("class_id", BigQueryDbType.String, request.ClassId.ToString("N")),
                new BigQueryParameter("features", BigQueryDbType.Array, request.Features.ToArray()),
            },
            cancellationToken: cancellationToken);

        // The rows are streamed and collected into a list, one string per distinct matching
        // feature.
        return await queryResult
            .GetRowsAsync()
            .Select(row => (string)row["feature"])
            .ToListAsync(cancellationToken);
    }
}
