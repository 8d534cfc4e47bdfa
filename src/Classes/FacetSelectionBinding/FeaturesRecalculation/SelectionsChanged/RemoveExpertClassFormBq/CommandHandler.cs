/*
 * Moves facet rows from one class to another inside a single selection's BigQuery table. The table
 * name is built from the selection id in "N" format, so each selection has its own table. Matching
 * rows get the new class id and the current UTC time as updated_at. A null NewClassId is sent as a
 * null value, which clears class_id. The result is the number of rows changed, or 0 when BigQuery
 * reports no count.
 */
using Google.Cloud.BigQuery.V2;
using MediatR;
using Microsoft.Extensions.Options;

namespace Platform.Products.FacetClassifier.Classes.FacetSelectionBinding.FeaturesRecalculation.SelectionsChanged.RemoveExpertClassFormBq;

public sealed class CommandHandler : IRequestHandler<Command, long>
{
    private readonly BigQueryClient _client;
    private readonly BqOptions _bqOptions;

    public CommandHandler(BigQueryClient client, IOptions<BqOptions> bqOptions)
    {
        _client = client;
        _bqOptions = bqOptions.Value;
    }

    public async Task<long> Handle(Command request, CancellationToken cancellationToken)
    {
        var now = DateTimeOffset.UtcNow;

        // language=bq
        var sql = $@"
update {_bqOptions.DatasetName}.facet_selection_{request.FacetSelectionId:N}_facets
set 
class_id = @newClassId,
updated_at = @updatedAt
where class_id = @oldClassId";
        
        var queryResult = await _client.ExecuteQueryAsync(
            sql,
            new BigQueryParameter[]
            {
                new BigQueryParameter("newClassId", BigQueryDbType.String, request.NewClassId?.ToString("N")),
                new BigQueryParameter("oldClassId", BigQueryDbType.String, request.OldClassId.ToString("N")),
                new BigQueryParameter("updatedAt", BigQueryDbType.Timestamp, now)
            },
            cancellationToken: cancellationToken);

        return queryResult.NumDmlAffectedRows ?? 0;
    }
}
