/*
 * Writes a request's changed words to BigQuery as audit rows. Each ChangedValue becomes one row
 * with the class id, language, word, change type and a shared timestamp. The rows are wrapped as
 * an async stream, grouped into batches of up to 1000, and streamed into a bulk sink for the
 * dataset and words table from Options.
 */
using Google.Cloud.BigQuery.V2;
using Khaos.Avalanche;
using Khaos.Avalanche.BigQuery;
using MediatR;
using Microsoft.Extensions.Options;

namespace Platform.Products.FacetClassifier.EntityChangesAudit.ToBigQuery.Words;

public record Command(
    Guid? ClassId,
    string LanguageId,
    IReadOnlyCollection<ChangedValue> Words) : IRequest
{
}

public sealed class CommandHandler(BigQueryClient client, IOptions<Options> options) : AsyncRequestHandler<Command>
{
    protected override async Task Handle(Command request, CancellationToken cancellationToken)
    {
        // Read once so every row from this request gets the same created_at.
        var currentDate = DateTimeOffset.UtcNow;
        
        // The pipeline runs with CancellationToken.None, so cancelling the request does not stop
        // the insert.
        await ToAsyncEnumerable(request.Words
            .Select(changedValue =>
            {
                var row = new BigQueryInsertRow();

                // A null ClassId stores null; "N" formats the Guid as 32 hex digits with no
                // hyphens.
                row.Add("class_id", request.ClassId?.ToString("N"));
                row.Add("language_id", request.LanguageId);
                row.Add("word", changedValue.Value);
                row.Add("change_type", changedValue.ChangeType.ToString());
                row.Add("created_at", currentDate);

                return row;
            }))
            .Batch(1000)
            .SinkInto(new BigQueryBulkTableSink(client, options.Value.Dataset, options.Value.WordsTable))
            .Run(CancellationToken.None);
    }

    /// <summary>
    /// Lazily turns the synchronous row sequence into the async stream the pipeline expects; each
    /// item completes at once.
    /// </summary>
    private static async IAsyncEnumerable<T> ToAsyncEnumerable<T>(IEnumerable<T> enumerable)
    {
        foreach (var item in enumerable)
        {
            yield return await Task.FromResult(item);
        }
    }
}
