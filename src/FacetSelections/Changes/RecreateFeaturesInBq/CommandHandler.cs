/*
 * Rebuilds a selection's features table in BigQuery from its facets table. For each feature it
 * counts the facets that have it, and the facets whose own words contain it. It drops features
 * listed in the excluded-features table unless they are also words, and flags the ones that are
 * words. The statement reads the words table, so that table must already exist, and its current
 * content decides is_exact_word.
 */
using Google.Cloud.BigQuery.V2;
using MediatR;
using Microsoft.Extensions.Options;

namespace Platform.Products.FacetClassifier.FacetSelections.Changes.RecreateFeaturesInBq;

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
        // Format "N" gives 32 hex digits without hyphens, so the generated table names stay valid
        // identifiers.
        string facetSelectionId = request.FacetSelectionId.ToString("N");

        // count(name) counts unnested rows with a non-null name, so a facet listing a feature
        // twice adds two. Example: facet A has features [x, y] and words [x], and facet B has
        // features [x]. Row x gets facets_count 2 and exact_word_facets_count 1. It stays even if
        // x is excluded, as long as x is in the words table.
        const string query = """

                             create or replace table {0}.facet_selection_{1}_features
                             as
                             (
                                 with c9 as
                                          (
                                              select 
                                                 feature, 
                                                 count(name) as facets_count,
                                                 sum(case when feature in unnest(words) then 1 else 0 end) as exact_word_facets_count
                                              from {0}.facet_selection_{1}_facets, unnest(features) as feature
                                              group by feature
                                          )
                                 select
                                     c9.feature,
                                     c9.facets_count as facets_count,
                                     c9.exact_word_facets_count as exact_word_facets_count,
                                     case when w.word is not null then true else false end as is_exact_word
                                 from c9             
                                          left outer join {0}.facet_selection_{1}_excluded_features ef
                                                          on ef.feature = c9.feature
                                          left outer join {0}.facet_selection_{1}_words w 
                                                          on w.word = c9.feature
                                 where ef.feature is null or (ef.feature is not null and w.word is not null)
                                 order by facets_count desc, is_exact_word desc, feature asc
                             )
                             """;


        // Create or replace overwrites any earlier table for this selection, and the statement
        // returns no rows, so the result is discarded.
        _ = await _client.ExecuteQueryAsync(
            string.Format(query, _bqOptions.DatasetName, facetSelectionId),
            parameters: null,
            cancellationToken: cancellationToken);
    }
}
