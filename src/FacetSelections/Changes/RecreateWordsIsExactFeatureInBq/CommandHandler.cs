/*
 * Rebuilds a table that flags, for each word in the selection's words table, whether the same
 * string is a row of its features table. Both tables are read as they stand, so they must be
 * rebuilt first for the flags to be current.
 */
using Google.Cloud.BigQuery.V2;
using MediatR;
using Microsoft.Extensions.Options;

namespace Platform.Products.FacetClassifier.FacetSelections.Changes.RecreateWordsIsExactFeatureInBq;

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

        // Each word and each feature occurs once in its table, since both are built with group by,
        // so the left join yields one row per word. A word with no matching feature gets false.
        const string query = """

                             create or replace table {0}.facet_selection_{1}_words_exact_features
                             as
                             (
                                 select
                                     w.word,
                                     case when f.feature is not null then true else false end as is_exact_feature
                                 from {0}.facet_selection_{1}_words w
                                          left outer join {0}.facet_selection_{1}_features f 
                                                          on f.feature = w.word
                             )
                             """;


        _ = await _client.ExecuteQueryAsync(
            string.Format(query, _bqOptions.DatasetName, facetSelectionId),
            parameters: null,
            cancellationToken: cancellationToken);
    }
}
