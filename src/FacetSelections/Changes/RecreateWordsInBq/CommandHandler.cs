/*
 * Rebuilds a selection's words table in BigQuery, with one row per word found in the facets' words
 * arrays and the number of facets using it, largest count first. The features table and the
 * word-feature table both read this table, so it has to be rebuilt before them for their flags to
 * match.
 */
using Google.Cloud.BigQuery.V2;
using MediatR;
using Microsoft.Extensions.Options;

namespace Platform.Products.FacetClassifier.FacetSelections.Changes.RecreateWordsInBq;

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

        // count(name) counts unnested rows whose name is non-null, so a facet that lists the same
        // word twice adds 2 to that word.
        const string query = """

                             create or replace table {0}.facet_selection_{1}_words
                             as
                             (
                                 with c9 as
                                 (
                                     select word, count(name) as count
                                     from {0}.facet_selection_{1}_facets, unnest(words) as word
                                     group by word
                                 )
                                 select
                                     c9.word,
                                     c9.count as facets_count
                                 from c9             
                                 order by facets_count desc
                             )
                             """;


        // The await returns once the replacing statement has run; no result rows are needed.
        _ = await _client.ExecuteQueryAsync(
            string.Format(query, _bqOptions.DatasetName, facetSelectionId),
            parameters: null,
            cancellationToken: cancellationToken);
    }
}
