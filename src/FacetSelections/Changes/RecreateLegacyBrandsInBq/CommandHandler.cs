/*
 * Rebuilds a selection's legacy brands table in BigQuery. It counts facets per legacy brand id and
 * adds the brand name from the brand view in the configured project.
 */
using Google.Cloud.BigQuery.V2;
using MediatR;
using Microsoft.Extensions.Options;

namespace Platform.Products.FacetClassifier.FacetSelections.Changes.RecreateLegacyBrandsInBq;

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
        string facetSelectionId = request.FacetSelectionId.ToString("N");

        // Facets with a null legacy_brand_id form one group of their own. Brand ids missing from
        // the brand view, including that null group, get a null name through the left join.
        // Example: facets with brand ids 5, 5 and 7 give rows (5, 2) and then (7, 1).
        const string query = """

                             create or replace table {0}.facet_selection_{1}_legacy_brands
                             as
                             (
                                 with c9 as
                                 (
                                     select legacy_brand_id, count(*) as facets_count
                                     from {0}.facet_selection_{1}_facets
                                     group by legacy_brand_id
                                 )
                                 select
                                     c9.legacy_brand_id as brand_id,
                                     brand.brand_name as name,
                                     c9.facets_count
                                 from c9
                                 left join {2}.platforms_view.brand_view as brand on brand.brand_id = c9.legacy_brand_id
                                 order by c9.facets_count desc
                             )
                             """;

        // {2} is filled with the project, so the brand view is read from that project, while {0}
        // names the dataset holding the selection tables.
        _ = await _client.ExecuteQueryAsync(
            string.Format(query, _bqOptions.DatasetName, facetSelectionId, _bqOptions.Project),
            parameters: null,
            cancellationToken: cancellationToken);
    }
}
