/*
 * Counts how many facets of one facet selection fall into each expert class and each automatic
 * class. GetClassesResult builds the BigQuery SQL from the configured dataset name and the
 * selection id, then runs it. Handle reads the rows, drops those without a class id, and splits
 * them by the is_expert flag into two Guid-keyed count maps. Of the sort settings, only
 * SortDirection reaches the query.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Core.Contracts;

using Google.Cloud.BigQuery.V2;

using MediatR;

using Microsoft.Extensions.Options;

namespace Platform.Products.FacetClassifier.Classes.Get.GetIdsForSelection;

public sealed class QueryHandler: IRequestHandler<Query, Result>
{
    private readonly BigQueryClient _client;
    private readonly BqOptions _bqOptions;

	public QueryHandler(BigQueryClient client, IOptions<BqOptions> bqOptions)
	{
        _client = client;
        _bqOptions = bqOptions.Value;
    }

	public async Task<Result> Handle (Query request, CancellationToken cancellationToken)
	{
        (string? ClassId, long Count, bool IsExpert)[] classes = await (await GetClassesResult(request, cancellationToken))
            .GetRowsAsync()
            .Select(r => ((string?)r["class_id"], (long)r["count"], (bool)r["is_expert"]))
            .Where(s => s.Item1 != null)
            .ToArrayAsync()
        ;

        // The SQL groups by class id within each half, so a class id appears at most once per flag
        // and ToDictionary meets no duplicate keys.
        return new Result(
            ExpertClasses: classes.Where(x => x.IsExpert).ToDictionary(x => Guid.Parse(x.ClassId!), x => x.Count),
            AutomaticClasses: classes.Where(x => !x.IsExpert).ToDictionary(x => Guid.Parse(x.ClassId!), x => x.Count)
        );
    }

    /// <summary>
    /// Each selection has its own table, named with the selection id in "N" format. Because union
    /// all is used, a class counted as both expert and automatic yields two rows. All rows are
    /// ordered together by count.
    /// </summary>
    private async Task<BigQueryResults> GetClassesResult(Query request, CancellationToken cancellationToken) {
        return await _client.ExecuteQueryAsync(
sql: $@"
with c9 as ( 
    select 
        f.class_id, f.automatic_class_id 
    from {_bqOptions.DatasetName}.facet_selection_{request.FacetSelectionId:N}_facets fs
    join {_bqOptions.DatasetName}.facets f on f.id = fs.id
),
expert_classes as (
    select 
        c.class_id, count(*) as count, true as is_expert 
    from c9 c group by c.class_id
),
automatic_classes as (
    select 
        c.automatic_class_id as class_id, count(*) as count, false as is_expert 
    from c9 c group by c.automatic_class_id
)
select c.class_id, c.count, c.is_expert from expert_classes c
union all
select c.class_id, c.count, c.is_expert from automatic_classes c
order by count {GetStringSortDirection(request.SortDirection)}",
parameters: Array.Empty<BigQueryParameter>(),
cancellationToken: cancellationToken
        );
    }

    /// <summary>
    /// Unknown falls back to descending order, and any value outside the enum throws.
    /// </summary>
    private string GetStringSortDirection(SortDirectionType sortDirection) {
        return sortDirection switch {
            SortDirectionType.Asc => "asc",
            SortDirectionType.Desc => "desc",
            SortDirectionType.Unknown => "desc",
            _ => throw new System.ArgumentOutOfRangeException(nameof(sortDirection), sortDirection, null)
        };
    }
}
