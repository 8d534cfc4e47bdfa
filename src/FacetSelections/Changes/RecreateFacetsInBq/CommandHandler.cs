/*
 * Builds a facet selection's BigQuery table with up to two queries. Handle turns the filters into
 * a SQL where clause and creates or replaces facet_selection_{id}_facets from either the shared
 * facets table or another selection's table. When active features are requested, it then rewrites
 * that same table, keeping only facets whose cuts all carry an active feature. Every filter helper
 * appends a parenthesised fragment ending in " and " to one shared StringBuilder, and
 * BuildWhereQuery trims the final " and " once at the end. The class and brand filters first read
 * class ids from the database context.
 */
using System.Text;
using Google.Cloud.BigQuery.V2;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Platform.Products.FacetClassifier.FacetSelections.Changes.RecreateFacetsInBq.QueryFilters;
using Platform.Products.FacetClassifier.Storage;
using Platform.Products.FacetClassifier.Storage.Classes;
using static Platform.Products.FacetClassifier.Storage.FacetSelections.Definition;

using FacetsClassificationStatus = Platform.Products.FacetClassifier.Storage.FacetSelections.Definition.FacetsClassificationStatus;

namespace Platform.Products.FacetClassifier.FacetSelections.Changes.RecreateFacetsInBq;

public sealed class CommandHandler : AsyncRequestHandler<Command>
{
    private readonly BigQueryClient _client;
    private readonly BqOptions _bqOptions;
    private readonly FacetClassifierDbContext _dbContext;

    public CommandHandler(BigQueryClient client, IOptions<BqOptions> bqOptions, FacetClassifierDbContext dbContext)
    {
        _client = client;
        _dbContext = dbContext;
        _bqOptions = bqOptions.Value;
    }
    
    protected override async Task Handle(Command request, CancellationToken cancellationToken)
    {
        var whereQuery = await BuildWhereQuery(request.Filters, cancellationToken);

        // With no source, rows come from the shared facets table; otherwise they come from another
        // selection's table. Guid format N gives 32 hex digits without hyphens, so the id fits
        // inside a table name.
        var fromTable = request.SourceFacetSelectionId == null 
            ? "facets" 
            : $"facet_selection_{request.SourceFacetSelectionId:N}_facets";
        var createTableQuery = $@"
create or replace table {_bqOptions.DatasetName}.facet_selection_{request.FacetSelectionId:N}_facets
as
(
    select * from {_bqOptions.DatasetName}.{fromTable} 
    where {whereQuery}
);";

        // This must finish before FilterByActiveFeatures, which reads the table created here and
        // replaces it.
        await _client.ExecuteQueryAsync(createTableQuery, Array.Empty<BigQueryParameter>(), cancellationToken: cancellationToken);

        await FilterByActiveFeatures(request.FacetSelectionId, request.Filters, request.Features, cancellationToken);
    }

    /// <summary>
    /// Conditions are joined only by " and ", so a facet row must satisfy every filter that is set.
    /// Filters left null or empty add nothing.
    /// </summary>
    private async Task<string> BuildWhereQuery(FiltersDefinition filters, CancellationToken ct)
    {
        var whereQueryBuilder = new StringBuilder();

        AddQueryGroupsFilter(whereQueryBuilder, filters.FeaturesQuery, "features");
        AddQueryGroupsFilter(whereQueryBuilder, filters.CutsQuery, "cuts");
        AddQueryGroupsFilter(whereQueryBuilder, filters.WordsQuery, "words");

        // The classification status picks the column to test. ExpertlyClassified and
        // AutoclassifiedWithoutExpertValidation accept the given classes plus their descendants.
        // With no ids, they only require that column to be non-null.
        if (filters.FacetsClassificationStatus == FacetsClassificationStatus.ExpertlyClassified)
        {
            await AddClassIdsFilter(whereQueryBuilder, filters.ClassIds, new [] {"class_id"}, ct);
        }
        
        if (filters.FacetsClassificationStatus == FacetsClassificationStatus.AutoclassifiedWithoutExpertValidation)
        {
            await AddClassIdsFilter(whereQueryBuilder, filters.ClassIds, new [] {"automatic_class_id"}, ct);
        }
        
        if (filters.FacetsClassificationStatus == FacetsClassificationStatus.ExpertlyVerifiedAutoClass)
        {
            // Here the ids must match exactly, with no descendants. With no ids, only facets whose
            // class_id is still null are kept.
            if (filters.ClassIds?.Any() == true)
            {
                await AddClassIdsInFilter(whereQueryBuilder, filters.ClassIds, new [] {"class_id"}, includeChildren: false, ct);
            }
            else
            {
                whereQueryBuilder.Append("(class_id is null) and ");
            }
        }

        // With no status, a facet matches when any of the four class columns holds one of the
        // given ids. With no ids, no class condition is added.
        if (filters.FacetsClassificationStatus is 0 or null 
            && filters.ClassIds?.Any() == true)
        {
            await AddClassIdsInFilter(whereQueryBuilder, filters.ClassIds, new []
            {
                "class_id",
                "automatic_class_id",
                "expertly_predicted_first_id",
                "expertly_predicted_second_id",
            }, includeChildren: false, ct);
        }

        if (filters.FacetsMarkedUpByCutsPercentMoreThan != null)
        {
            // The comparison is inclusive, so a value of 50 keeps rows with cuts_markup_percent of
            // exactly 50.
            whereQueryBuilder.Append($"(cuts_markup_percent >= {filters.FacetsMarkedUpByCutsPercentMoreThan}) and ");
        }

        if (filters.BrandIds?.Any() == true)
        {
            // Brands are mapped to the ids of classes that carry them, and only class_id is tested
            // against those ids.
            var allBrandClassIds = (await _dbContext.Classes
                .AsQueryable()
                .Where(c => c.BrandId != null && filters.BrandIds.Contains(c.BrandId.Value))
                .Select(c => c.Id)
                .Distinct()
                .ToArrayAsync(ct));

            if (allBrandClassIds.Length > 0)
            {
                AddInArrayGuidFilter(whereQueryBuilder, allBrandClassIds, "class_id");
            }
            else
            {
                // No class belongs to the given brands. The always-false condition makes the table
                // empty rather than silently dropping the brand filter.
                whereQueryBuilder.Append("(1 != 1) and ");
            }
        }

        AddInArrayGuidFilter(whereQueryBuilder, filters.FacetIds, "id");
        
        if (string.IsNullOrWhiteSpace(filters.FacetNamesContains) == false)
        {
            whereQueryBuilder.Append($"(lower(name) like '%{filters.FacetNamesContains.EscapeForBq().ToLowerInvariant()}%') and ");
        }
                
        new AutomaticClassDecisionValueFilter(whereQueryBuilder, filters.ClassAutoclassificationProbabilitiesRange)
            .AddFilter();
            
        whereQueryBuilder
            .AddLanguageIdFilter(filters.LanguageId)
            .AddLocalityIdFilter(filters.LocalityId);

        // Each fragment ends in " and ", so removing five characters leaves the clause ending on
        // its last condition.
        whereQueryBuilder.RemoveLast(5);
            
        return whereQueryBuilder.ToString();
    }

    /// <summary>
    /// Produces, for example, "(id in ('&lt;hex1&gt;', '&lt;hex2&gt;')) and ". It appends nothing
    /// for a null or empty collection.
    /// </summary>
    private void AddInArrayGuidFilter(StringBuilder queryBuilder, IReadOnlyCollection<Guid> ids, string columnName)
    {
        if (ids != null && ids.Any())
        {
            queryBuilder.Append($"({columnName} in (");
            foreach (var id in ids)
            {
                queryBuilder
                    .Append('\'')
                    .Append(id.ToString("N"))
                    .Append('\'')
                    .Append(", ");
            }
            queryBuilder
                .RemoveLast(2)
                .Append(")) and ");
        }
    }

    /// <summary>
    /// Groups are joined by " and ", and the values inside a group by " or ". For groups [a, b] and
    /// excluded [c] on features, it gives "(('a' in unnest(features) or 'b' in unnest(features))
    /// and not ('c' in unnest(features))) and ". Groups with no values are skipped.
    /// </summary>
    private void AddQueryGroupsFilter(StringBuilder queryBuilder, IReadOnlyCollection<QueryGroup> queryGroups, string columnName)
    {
        if (queryGroups != null)
        {
            // This check guarantees at least one inner group is written. The later RemoveLast(5)
            // then strips a real " and " rather than the opening parenthesis.
            if (queryGroups.Any(fq => fq.Query.Any()))
            {
                queryBuilder.Append('(');
                foreach (var queryGroup in queryGroups)
                {
                    if (queryGroup.Query.Any())
                    {
                        if (queryGroup.IsExcluded == true)
                        {
                            queryBuilder.Append("not ");
                        }

                        queryBuilder.Append('(');

                        foreach (var value in queryGroup.Query)
                        {
                            queryBuilder
                                .Append('\'')
                                .AppendEscaped(value)
                                .Append($"' in unnest({columnName}) or ");
                        }
                        
                        queryBuilder.RemoveLast(4);
                        queryBuilder.Append(") and ");
                    }
                }

                queryBuilder.RemoveLast(5);
                queryBuilder.Append(") and ");
            }
        }
    }

    /// <summary>
    /// With ids, it matches those classes and their descendants. Without ids, it requires at least
    /// one of the columns to be non-null.
    /// </summary>
    private async Task AddClassIdsFilter(StringBuilder queryBuilder,
        IReadOnlyCollection<Guid> classIds, IReadOnlyCollection<string> columnNames, CancellationToken ct)
    {
        if (classIds?.Any() == true)
        {
            await AddClassIdsInFilter(queryBuilder, classIds, columnNames, includeChildren: true, ct);
        }
        else
        {
            queryBuilder.Append('(');

            foreach (var columnName in columnNames)
            {
                queryBuilder.Append($"({columnName} is not null) or ");
            }
            
            queryBuilder.RemoveLast(4);
            queryBuilder.Append(") and ");
        }        
    }

    /// <summary>
    /// Each column adds "(column in (...)) or ". For one id and two columns, the result is
    /// "((class_id in ('x')) or (automatic_class_id in ('x'))) and ".
    /// </summary>
    private async Task AddClassIdsInFilter(StringBuilder queryBuilder,
        IReadOnlyCollection<Guid> classIds, IReadOnlyCollection<string> columnNames, bool includeChildren, CancellationToken ct)
    {
        if (classIds != null)
        {
            var allClassIds = await GetClassesIdsWithChildren(classIds, includeChildren, ct);

            queryBuilder.Append('(');

            foreach (var columnName in columnNames)
            {
                AddClassIdsInFilterRaw(queryBuilder, columnName, allClassIds);
            }

            // This drops the trailing " or " left by the last column.
            queryBuilder.RemoveLast(4);
            queryBuilder.Append(") and ");
        }
    }

    /// <summary>
    /// Ids are quoted in N format to match how the filter compares them with the column values.
    /// </summary>
    private static void AddClassIdsInFilterRaw(
        StringBuilder queryBuilder, string columnName, ICollection<Guid> classIds)
    {
        // None of the given classes exist, so no row can match.
        if (classIds.Count == 0)
        {
            queryBuilder.Append("(1 != 1) or ");
            return;
        }

        queryBuilder.Append($"({columnName} in (");

        foreach (var classId in classIds)
        {
            queryBuilder
                .Append('\'')
                .Append(classId.ToString("N"))
                .Append('\'')
                .Append(", ");
        }

        queryBuilder
            .RemoveLast(2)
            .Append(")) or ");
    }
    
    /// <summary>
    /// The given ids are first narrowed to classes that exist in the database, so unknown ids drop
    /// out. If none remain, AddClassIdsInFilterRaw writes a false condition.
    /// </summary>
    private async Task<ICollection<Guid>> GetClassesIdsWithChildren(IEnumerable<Guid> ids, 
        bool includeChildren, CancellationToken cancellationToken)
    {
        var query = _dbContext.Classes.AsNoTracking().AsQueryable()
            .Where(cfn => ids.Contains(cfn.Id));

        if (includeChildren == false)
        {
            return await query.Select(x => x.Id).ToArrayAsync(cancellationToken);
        }

        // Children and grandchildren are loaded here, which sets how deep GetHierarchyIds can
        // walk.
        var classes = await query.Include(x => x.Children).ThenInclude(x => x.Children)
            .ToArrayAsync(cancellationToken);
        
        return GetHierarchyIds(classes).ToArray();
    }

    /// <summary>
    /// The walk is depth-first, yielding each class before its descendants. An id repeats when a
    /// requested class is also a descendant of another requested class, which an IN list tolerates.
    /// </summary>
    private IEnumerable<Guid> GetHierarchyIds(IEnumerable<Class> classes)
    {
        foreach (var @class in classes)
        {
            yield return @class.Id;

            if (@class.Children != null)
            {
                foreach (var childId in GetHierarchyIds(@class.Children))
                {
                    yield return childId;
                }
            }
        }
    }
    
    /// <summary>
    /// The table is replaced in place by an inner join with the ids that pass the feature test. It
    /// is left untouched unless IncludeActiveFeatures is true.
    /// </summary>
    private async Task FilterByActiveFeatures(Guid facetSelectionId, FiltersDefinition filters, FeaturesDefinition features, CancellationToken ct)
    {
        if (filters.IncludeActiveFeatures == true)
        {
            var facetsIdByActiveFeaturesQuery = GetFacetsIdByActiveFeaturesQuery(facetSelectionId, features);
            
            var queryCreation = $@"
create or replace table {_bqOptions.DatasetName}.facet_selection_{facetSelectionId:N}_facets
as
(
    select ff.* from {_bqOptions.DatasetName}.facet_selection_{facetSelectionId:N}_facets ff
    inner join (
        {facetsIdByActiveFeaturesQuery}
        ) afq on afq.id = ff.id
)
";
            await _client.ExecuteQueryAsync(queryCreation, Array.Empty<BigQueryParameter>(), cancellationToken: ct);
        }

    }

    /// <summary>
    /// This counts, for each facet, the cuts whose cuts_with_features row lists any active feature.
    /// A facet is kept only when that count reaches the length of its cuts array. For cuts [x, y]
    /// where only x has an active feature, the count is 1 and the length is 2, so the facet is
    /// dropped. Facets with no cuts produce no unnest rows and are dropped as well.
    /// </summary>
    private string GetFacetsIdByActiveFeaturesQuery(Guid facetSelectionId, FeaturesDefinition features)
    {
        var cutsWhereQueryBuilder = new StringBuilder();
        foreach (var feature in features.Active)
        {
            cutsWhereQueryBuilder
                .Append('\'')
                .AppendEscaped(feature)
                .Append('\'')
                .Append(" in unnest(cwf.features) or ");
        }

        cutsWhereQueryBuilder.RemoveLast(4);

        return $@"
SELECT f.id
from 
    (
        SELECT facet.id, count(facet.id) as cuts_found
        FROM {_bqOptions.DatasetName}.facet_selection_{facetSelectionId:N}_facets facet, UNNEST(cuts) cut
        inner join {_bqOptions.DatasetName}.cuts_with_features cwf on cwf.name = cut
        where {cutsWhereQueryBuilder}
        group by facet.id
    ) cuts_calculated
    inner join {_bqOptions.DatasetName}.facet_selection_{facetSelectionId:N}_facets f on f.id = cuts_calculated.id
    where        
        cuts_calculated.cuts_found >= ARRAY_LENGTH(f.cuts)
";
    }
}
