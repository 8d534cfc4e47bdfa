// Stand-in for the Khaos.Avalanche.BigQuery library: a sink inserting each batch of rows into one warehouse table.
using Google.Cloud.BigQuery.V2;

namespace Khaos.Avalanche.BigQuery;

public sealed class BigQueryBulkTableSink(BigQueryClient client, string dataset, string table) : ISink<BigQueryInsertRow>
{
	public Task Write(IReadOnlyList<BigQueryInsertRow> batch, CancellationToken cancellationToken) =>
		client.InsertRowsAsync(dataset, table, batch, cancellationToken);
}
