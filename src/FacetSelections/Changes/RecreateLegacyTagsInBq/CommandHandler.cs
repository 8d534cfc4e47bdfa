/*
 * Rebuilds a selection's legacy tags table in BigQuery. It counts facets per legacy tag id, adds a
 * row for facets without tags, and joins tag names from the tag view in the configured project.
 */
using Google.Cloud.BigQuery.V2;
using MediatR;
using Microsoft.Extensions.Options;

namespace Platform.Products.FacetClassifier.FacetSelections.Changes.RecreateLegacyTagsInBq;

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
        
        // Unnesting drops facets whose legacy_tag_ids is empty, so the union all adds one row with
        // a null tag id that counts them; that row is present even when its count is 0. Example:
        // facets A [1, 2], B [2] and C [] give (2, 2), (1, 1) and (null, 1). A facet counts once
        // under each of its tags.
        const string query = """

                             create or replace table {0}.facet_selection_{1}_legacy_tags
                             as
                             (
                                 with c9 as
                                 (
                                     select legacy_tag_id, count(*) as facets_count
                                     from {0}.facet_selection_{1}_facets, unnest(legacy_tag_ids) as legacy_tag_id
                                     group by legacy_tag_id
                                     union all 
                                     select null as legacy_tag_id, count(*) as facets_count
                                     from {0}.facet_selection_{1}_facets
                                     where array_length(legacy_tag_ids) = 0
                                 )
                                 select
                                     c9.legacy_tag_id as tag_id,
                                     tag.name,
                                     c9.facets_count
                                 from c9
                                 left join {2}.core_eu_view.tag_view as tag on tag.id = c9.legacy_tag_id
                                 order by c9.facets_count desc
                             )
                             """;


        // {2} is the project holding the tag view; the null-id row gets a null name from the left
        // join.
        _ = await _client.ExecuteQueryAsync(
            string.Format(query, _bqOptions.DatasetName, facetSelectionId, _bqOptions.Project),
            parameters: null,
            cancellationToken: cancellationToken);
    }
}
