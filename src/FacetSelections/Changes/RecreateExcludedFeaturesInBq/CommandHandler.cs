/*
 * Rebuilds a selection's excluded-features table in BigQuery from its facets table, keeping each
 * distinct facet feature that is not in the active list.
 */
using Google.Cloud.BigQuery.V2;
using MediatR;
using Microsoft.Extensions.Options;

namespace Platform.Products.FacetClassifier.FacetSelections.Changes.RecreateExcludedFeaturesInBq;

public sealed class CommandHandler : AsyncRequestHandler<Command>
{
    private readonly BigQueryClient _client;
    private readonly BqOptions _bqOptions;

    public CommandHandler(BigQueryClient client, IOptions<BqOptions> bqOptions)
    {
        _client = client;
        _bqOptions = bqOptions.Value;
    }

    protected override async Task Handle(Command request, CancellationToken cancellationToken)
    {
        // The id goes into the table names in "N" form, the same form DeleteStale uses when it
        // drops them.
        string facetSelectionId = request.FacetSelectionId.ToString("N");

        // One row per feature of the selection's facets that is not among the active ones. With
        // no active features every feature of the facets is excluded.
        const string query = """

                             create or replace table {0}.facet_selection_{1}_excluded_features
                             as
                             (
                                 select distinct feature
                                 from {0}.facet_selection_{1}_facets, unnest(features) as feature
                                 where not feature in unnest(@activeFeatures)
                             )
                             """;

        // Dataset and id are formatted into the text, while the active list is a bound array
        // parameter. create or replace discards any earlier table. Example: facets with features
        // [a, b] and [b, c], with b active, give rows a and c.
        _ = await _client.ExecuteQueryAsync(
            string.Format(query, _bqOptions.DatasetName, facetSelectionId),
            [new BigQueryParameter("activeFeatures", BigQueryDbType.Array, request.ActiveFeatures.ToArray())],
            cancellationToken: cancellationToken);
    }
}
