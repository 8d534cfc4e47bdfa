// Stand-in for the products platform's facets by ids: reads the warehouse's facets rows.
using Google.Cloud.BigQuery.V2;
using MediatR;
using Microsoft.Extensions.Configuration;

namespace Platform.Products.Contracts.Facets.GetByIds;

/// <summary>Ids not found are left out; the dataset is configuration's bigQuery:datasetName.</summary>
public sealed class QueryHandler(BigQueryClient client, IConfiguration configuration)
	: IRequestHandler<Query, IReadOnlyCollection<Facet>>
{
	public async Task<IReadOnlyCollection<Facet>> Handle(Query request, CancellationToken cancellationToken) =>
		await (await client.ExecuteQueryAsync(
				$"select id, name, gtin, locality_id, language_id from {configuration["bigQuery:datasetName"]}.facets where id in unnest(@ids)",
				[new BigQueryParameter("ids", BigQueryDbType.Array, request.Ids.Select(id => id.ToString("N")).ToArray())],
				cancellationToken: cancellationToken))
			.GetRowsAsync()
			.Select(row => new Facet(
				Guid.Parse((string)row["id"]),
				(string)row["name"],
				(string)row["gtin"],
				new Localization((string)row["locality_id"], (string)row["language_id"])))
			.ToArrayAsync(cancellationToken);
}
