/*
 * Writes a class onto the facets in the shared facets table that belong to a selection and returns
 * the number of rows changed. Handle delegates to UpdateFacetsTable and reads the DML row count
 * from the result, turning a missing count into 0.
 */
using Google.Cloud.BigQuery.V2;
using MediatR;
using Microsoft.Extensions.Options;

namespace Platform.Products.FacetClassifier.Classes.FacetSelectionBinding.SetClassToFacetsInBq;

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

    /// <summary>
    /// Joins the shared facets table to the selection's own table, facet_selection_{id in N
    /// format}_facets, on id. It sets the class and a fresh UTC timestamp only on matched rows that
    /// do not already hold the class, so unchanged rows are not counted.
    /// </summary>
    private async Task<BigQueryResults> UpdateFacetsTable(Command request, CancellationToken cancellationToken)
    {
        DateTimeOffset updatedAt = DateTimeOffset.UtcNow;

        return await _client.ExecuteQueryAsync( /*lang=sql*/
            @$"
update {_bqOptions.DatasetName}.facets
set 
    facets.class_id = @classId,
    facets.updated_at = @updatedAt
from 
    {_bqOptions.DatasetName}.facet_selection_{request.FacetSelectionId:N}_facets fs
where
    facets.id = fs.id
    and (facets.class_id is null or facets.class_id != @classId)
",
            [
                new BigQueryParameter("classId",   BigQueryDbType.String,    request.ClassId.ToString("N")),
                new BigQueryParameter("updatedAt", BigQueryDbType.Timestamp, updatedAt)
            ], cancellationToken: cancellationToken);
    }
}
