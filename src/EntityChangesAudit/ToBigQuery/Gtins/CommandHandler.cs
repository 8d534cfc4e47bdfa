/*
 * Records GTIN changes of a class in a BigQuery audit table, one row per changed value, with the
 * class id in "N" form and the change type's name.
 */
using Google.Cloud.BigQuery.V2;
using Khaos.Avalanche;
using Khaos.Avalanche.BigQuery;
using MediatR;
using Microsoft.Extensions.Options;

namespace Platform.Products.FacetClassifier.EntityChangesAudit.ToBigQuery.Gtins;

public sealed class CommandHandler(BigQueryClient client, IOptions<Options> options) : AsyncRequestHandler<Command>
{
    protected override async Task Handle(Command request, CancellationToken cancellationToken)
    {
        // One created_at for every GTIN of one command.
        var currentDate = DateTimeOffset.UtcNow;

        // Rows go through Batch into a bulk sink on the configured GtinsTable. Run is given
        // CancellationToken.None, so cancelling the request does not cut the insert short.
        await request.Gtins
            .Select(changedValue => new BigQueryInsertRow
            {
                { "class_id", request.ClassId?.ToString("N") },
                { "language_id", request.LanguageId },
                { "gtin", changedValue.Value },
                { "change_type", changedValue.ChangeType.ToString() },
                { "created_at", currentDate }
            })
            .ToAsyncEnumerable()
            .Batch()
            .SinkInto(new BigQueryBulkTableSink(client, options.Value.Dataset, options.Value.GtinsTable))
            .Run(CancellationToken.None);
    }
}
