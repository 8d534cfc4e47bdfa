/*
 * Writes the given class, with a fresh UTC timestamp, onto every row of the selection's own facet
 * table in BigQuery and returns how many rows changed. The table name is built from the dataset
 * option and the selection id in "N" format (32 hex digits, no hyphens). The class id and
 * timestamp are passed as query parameters.
 */
using Google.Cloud.BigQuery.V2;
using MediatR;
using Microsoft.Extensions.Options;

namespace Platform.Products.FacetClassifier.Classes.FacetSelectionBinding.FeaturesRecalculation.SelectionsChanged.SetExpertClassToBq;

public sealed class CommandHandler : IRequestHandler<Command, long>
{
    private readonly BigQueryClient _client;
    private readonly BqOptions      _bqOptions;

    public CommandHandler(BigQueryClient client, IOptions<BqOptions> bqOptions)
    {
        _client    = client;
        _bqOptions = bqOptions.Value;
    }

    public async Task<long> Handle(Command request, CancellationToken cancellationToken)
    {
        DateTimeOffset updatedAt = DateTimeOffset.UtcNow;

        // The where clause skips rows that already hold this class, so repeating the call returns
        // 0. A null DML row count also becomes 0.
        BigQueryResults result = await _client.ExecuteQueryAsync( /*lang=sql*/
            @$"
update {_bqOptions.DatasetName}.facet_selection_{request.FacetSelectionId:N}_facets
set 
class_id = @classId,
updated_at = @updatedAt
where class_id is null or class_id != @classId",
            [
                new BigQueryParameter("classId",   BigQueryDbType.String,    request.ClassId.ToString("N")),
                new BigQueryParameter("updatedAt", BigQueryDbType.Timestamp, updatedAt),
            ], cancellationToken: cancellationToken);

        return result.NumDmlAffectedRows.GetValueOrDefault();
    }
}
