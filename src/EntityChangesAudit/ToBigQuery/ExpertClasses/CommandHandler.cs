/*
 * Records one expert class assignment for a facet as a single BigQuery row in the configured
 * table, ignoring the caller's cancellation token.
 */
using Google.Cloud.BigQuery.V2;
using Khaos.Avalanche;
using Khaos.Avalanche.BigQuery;
using MediatR;
using Microsoft.Extensions.Options;

namespace Platform.Products.FacetClassifier.EntityChangesAudit.ToBigQuery.ExpertClasses;

public sealed class CommandHandler(BigQueryClient client, IOptions<Options> options) : AsyncRequestHandler<Command>
{
    protected override async Task Handle(Command request, CancellationToken cancellationToken)
    {
        // The one-element list means each request yields exactly one row.
        await ToAsyncEnumerable([
                new BigQueryInsertRow
                {
                    { "facet_id", request.FacetId.ToString("N") },
                    { "expertly_assigned_class_id", request.ExpertlyAssignedId?.ToString("N") },
                    { "created_at", DateTimeOffset.UtcNow }
                }
            ])
            .Batch()
            .SinkInto(new BigQueryBulkTableSink(client, options.Value.Dataset, options.Value.ExpertlyAssignedClassesTable))
            .Run(CancellationToken.None);
    }
    
    /// <summary>
    /// The same synchronous-to-async wrapper that the cuts handler uses.
    /// </summary>
    private static async IAsyncEnumerable<T> ToAsyncEnumerable<T>(IEnumerable<T> enumerable)
    {
        foreach (var item in enumerable)
            yield return item;

        // Gives the iterator an await, which completes at once without delay.
        await Task.CompletedTask;
    }

}
