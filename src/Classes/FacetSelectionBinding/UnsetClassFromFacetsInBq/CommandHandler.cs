/*
 * Moves the facets of a selection from an old class to a new class in the shared BigQuery facets
 * table and returns the number of rows changed. When NewClassId is null, the parameter is null and
 * the matched rows get a null class_id. Handle turns a missing DML count into 0.
 */
using Google.Cloud.BigQuery.V2;
using MediatR;
using Microsoft.Extensions.Options;

namespace Platform.Products.FacetClassifier.Classes.FacetSelectionBinding.UnsetClassFromFacetsInBq;

public sealed class CommandHandler : IRequestHandler<Command, long>
{
    private readonly BigQueryClient _client;
    private readonly BqOptions      _bqOptions;

    public CommandHandler(BigQueryClient client, IOptions<BqOptions> bqOptions)
    {
        _client    = client;
        _bqOptions = bqOptions.Value;
    }

    public async Task<long> Handle(Command request, CancellationToken cancellationToken) =>
        (
            await UpdateFacetsTable(request, cancellationToken)
        ).NumDmlAffectedRows.GetValueOrDefault();

    private async Task<BigQueryResults> UpdateFacetsTable(Command request, CancellationToken cancellationToken)
    {
        DateTimeOffset updatedAt = DateTimeOffset.UtcNow;

        // Only rows listed in the selection's table that currently hold the old class are updated.
        // Facets of the selection that hold another class are left untouched.
        return await _client.ExecuteQueryAsync( /*lang=sql*/
            @$"
update {_bqOptions.DatasetName}.facets facet
set 
    facet.class_id = @newClassId,
    facet.updated_at = @updatedAt
from 
    {_bqOptions.DatasetName}.facet_selection_{request.FacetSelectionId:N}_facets fs 
where 
    facet.id = fs.id and facet.class_id = @oldClassId
", [
            new BigQueryParameter("newClassId", BigQueryDbType.String, request.NewClassId?.ToString("N")),
            new BigQueryParameter("oldClassId", BigQueryDbType.String, request.OldClassId.ToString("N")),
            new BigQueryParameter("updatedAt",  BigQueryDbType.Timestamp, updatedAt),
        ], cancellationToken: cancellationToken);
    }
}
