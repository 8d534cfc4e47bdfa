/*
 * Turns each changed cut into a BigQuery row and bulk-inserts the rows into the configured cuts
 * table, ignoring the caller's cancellation token.
 */
using Google.Cloud.BigQuery.V2;
using Khaos.Avalanche;
using Khaos.Avalanche.BigQuery;
using MediatR;
using Microsoft.Extensions.Options;

namespace Platform.Products.FacetClassifier.EntityChangesAudit.ToBigQuery.Cuts;

public sealed class CommandHandler(BigQueryClient client, IOptions<Options> options) : AsyncRequestHandler<Command>
{
    protected override async Task Handle(Command request, CancellationToken cancellationToken)
    {
        // Taken once, so every row of this request gets the same created_at.
        var currentDate = DateTimeOffset.UtcNow;
        
        await ToAsyncEnumerable(request.Cuts
                .Select(changedValue => new BigQueryInsertRow
                {
                    { "class_id", request.ClassId?.ToString("N") },
                    { "language_id", request.LanguageId },
                    { "cut", changedValue.Value },
                    { "change_type", changedValue.ChangeType.ToString() },
                    { "created_at", currentDate }
                }))
            .Batch()
            .SinkInto(new BigQueryBulkTableSink(client, options.Value.Dataset, options.Value.CutsTable))
            .Run(CancellationToken.None);
    }
    
    /// <summary>
    /// Wraps a synchronous sequence so the Avalanche pipeline can consume it.
    /// </summary>
    private static async IAsyncEnumerable<T> ToAsyncEnumerable<T>(IEnumerable<T> enumerable)
    {
        foreach (var item in enumerable)
            yield return item;

        // Gives the iterator an await, which completes at once.
        await Task.CompletedTask;
    }
}
