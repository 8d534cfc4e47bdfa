/*
 * Reads one page of facet rows from a BigQuery table and maps each row to a Facet. The handler
 * first builds a WHERE clause from the filters. It then splices the dataset, table, sort column
 * and direction into the SQL text, and passes limit and offset as parameters. Next it collects
 * every class id found in the rows and resolves their names with a single mediator query. The
 * class, automatic class and expertly predicted classes are all named from that shared map.
 */
using System.Collections.Immutable;
using System.Linq;
using Core.Contracts;
using Google.Cloud.BigQuery.V2;
using Khaos.Avalanche;
using MediatR;
using Microsoft.Extensions.Options;
using Platform.Products.FacetClassifier.Contracts;
using Platform.Products.FacetClassifier.Contracts.Classes;
using Platform.Products.FacetClassifier.Contracts.Classes.Get.GetIdNamesMap;
using Platform.Products.FacetClassifier.Contracts.Facets;
using Platform.Products.FacetClassifier.Contracts.Facets.GetPage;

namespace Platform.Products.FacetClassifier.Facets.GetPageFromBq;

public sealed class QueryHandler : IRequestHandler<Query, IReadOnlyCollection<Facet>>
{
    private readonly BqOptions _bqOptions;
    private readonly BigQueryClient _client;
    private readonly IMediator _mediator;

    public QueryHandler(BigQueryClient client, IOptions<BqOptions> bqOptions, IMediator mediator)
    {
        _client = client;
        _mediator = mediator;
        _bqOptions = bqOptions.Value;
    }

    public async Task<IReadOnlyCollection<Facet>> Handle(Query request, CancellationToken cancellationToken)
    {
        // The filter text from WhereQuery is inserted into the SQL verbatim.
        string whereQuery = new WhereQuery().GetQuery(request.LanguageId,
            request.LocalityId,
            request.NameContains,
            request.BrandId,
            request.TagId,
            request.OnlyWithConflicts,
            request.FacetIds);
        // Sort column and direction come only from the fixed switch mappings below, so an unmapped
        // value throws before the query runs. The rows are buffered into a list because they are
        // enumerated twice: once for the class map and once for facet creation.
        var bqRows = await (await _client.ExecuteQueryAsync(
                $"select id, name, locality_id, language_id, gtin, features, cuts, cuts_markup_percent, total_amount_1m, total_amount_3m, total_amount_6m, class_id, automatic_class_id, automatic_class_decision_value, expertly_predicted_first_id, expertly_predicted_second_id\n" +
                $"from {_bqOptions.DatasetName}.{request.TableName}\n" +
                $"{whereQuery}\n" +
                $"order by {GetStringSortType(request.SortBy)} {GetStringSortDirection(request.SortDirection)}\n" +
                $"limit @limit offset @offset", new[]
                {
                    new BigQueryParameter("offset", BigQueryDbType.Int64, request.Offset),
                    new BigQueryParameter("limit", BigQueryDbType.Int64, request.Limit)
                }, cancellationToken: cancellationToken))
            .GetRowsAsync()
            .ToListAsync(cancellationToken);

        var classNameMap = await GetClassNameMap(bqRows, cancellationToken);
        return bqRows.Select(row => CreateFacet(row, classNameMap)).ToImmutableArray();
    }

    /// <summary>
    /// Takes the four class id columns of every row, skips nulls, parses and de-duplicates them,
    /// and resolves them all in one query. Guid.Parse throws on a malformed id.
    /// </summary>
    private async Task<IDictionary<Guid, string>> GetClassNameMap(IEnumerable<BigQueryRow> rows, CancellationToken cancellationToken)
    {
        var classIds = rows.Select(row => new[]
            {
                (string?)row["class_id"],
                (string?)row["automatic_class_id"],
                (string?)row["expertly_predicted_first_id"],
                (string?)row["expertly_predicted_second_id"]
            })
            .Flatten()
            .Where(rawClassId => rawClassId != null)
            .Select(Guid.Parse)
            .Distinct()
            .ToImmutableHashSet();
        var idNameMap = await _mediator.Send(new Contracts.Classes.Get.GetIdNamesMap.Query(classIds), cancellationToken);
        return idNameMap.ToImmutableDictionary(kv => kv.Key, kv => kv.Value.Name);
    }

    /// <summary>
    /// The markup percent is scaled by 100 and rounded with Math.Round's default to-even rule. For
    /// example, 0.456 becomes 45.6 and then 46, while 0.125 becomes 12.5 and then 12. Null totals
    /// become 0. Null cuts or features become empty, and each cut gets a null position.
    /// </summary>
    private static Facet CreateFacet(BigQueryRow row, IDictionary<Guid, string> classNameMap) => new(
        Guid.Parse((string)row["id"]!),
        (string)row["name"]!,
        (string)row["gtin"]!,
        new Localization((string)row["locality_id"]!, (string)row["language_id"]!),
        (uint)Math.Round((double)row["cuts_markup_percent"]! * 100, 0),
        new Facet.TotalAmountsInfo(
            (ulong)((long?)row["total_amount_1m"] ?? 0),
            (ulong)((long?)row["total_amount_3m"] ?? 0),
            (ulong)((long?)row["total_amount_6m"] ?? 0)),
        new Facet.ClassesInfo(GetClass(row, classNameMap), GetExpertlyPredictedClasses(row, classNameMap),
            GetAutomaticClass(row, classNameMap)),
        ((string[])row["cuts"] ?? Array.Empty<string>()).Select(x => new CutWithPosition(x, null)).ToImmutableArray(),
        (string[])row["features"] ?? Array.Empty<string>()
    );

    /// <summary>
    /// A null class_id is parsed as Guid.Empty and returns null. An id missing from the name map
    /// keeps the id with an empty name.
    /// </summary>
    private static IdName? GetClass(BigQueryRow row, IDictionary<Guid, string> classNameMap)
    {
        var classId = Guid.Parse((string?)row["class_id"] ?? Guid.Empty.ToString());
        if (classId == Guid.Empty)
            return null;
        classNameMap.TryGetValue(classId, out var className);
        return new IdName { Id = classId, Name = className ?? string.Empty };
    }

    private static Facet.AutomaticClassInfo? GetAutomaticClass(BigQueryRow row,
        IDictionary<Guid, string> classNameMap)
    {
        // Same null and missing-name handling as the class lookup. A null decision value becomes
        // 0, and a numeric that cannot convert to decimal without losing precision throws.
        var classId = Guid.Parse((string?)row["automatic_class_id"] ?? Guid.Empty.ToString());
        if (classId == Guid.Empty)
            return null;
        classNameMap.TryGetValue(classId, out var className);

        var value = row["automatic_class_decision_value"];
        return new Facet.AutomaticClassInfo(classId, className ?? string.Empty,
            value == null ? decimal.Zero : ((BigQueryNumeric?)value)!.Value.ToDecimal(LossOfPrecisionHandling.Throw));
    }

    private static Facet.ExpertlyPredictedClassInfo? GetExpertlyPredictedClasses(BigQueryRow row,
        IDictionary<Guid, string> classNameMap)
    {
        var firstRawClassId = (string?)row["expertly_predicted_first_id"];
        var secondRawClassId = (string?)row["expertly_predicted_second_id"];

        IdName? firstClass = null;
        if (firstRawClassId is { } firstClassId)
        {
            var firstClassIdFromRaw = Guid.Parse(firstClassId);
            // Unlike the other lookups, this one uses the indexer. It throws KeyNotFoundException
            // if the name query returned no entry for the id.
            firstClass = new IdName { Id = firstClassIdFromRaw, Name = classNameMap[firstClassIdFromRaw] };
        }

        IdName? secondClass = null;
        if (secondRawClassId is { } secondClassId)
        {
            var secondClassIdFromRaw = Guid.Parse(secondClassId);
            secondClass = new IdName { Id = secondClassIdFromRaw, Name = classNameMap[secondClassIdFromRaw] };
        }

        return new Facet.ExpertlyPredictedClassInfo(firstClass, secondClass);
    }

    /// <summary>
    /// Only these four sort types map to columns. Any other value throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    private static string GetStringSortType(SortType sortType) => sortType switch
    {
        SortType.TotalAmount1M => "total_amount_1m",
        SortType.TotalAmount3M => "total_amount_3m",
        SortType.TotalAmount6M => "total_amount_6m",
        SortType.AutomaticClassDecisionValue => "automatic_class_decision_value",
        _ => throw new ArgumentOutOfRangeException(nameof(sortType), sortType, null)
    };

    /// <summary>
    /// None sorts descending, the same as Descending.
    /// </summary>
    private static string GetStringSortDirection(SortDirectionType sortDirection) => sortDirection switch
    {
        SortDirectionType.Ascending => "asc",
        SortDirectionType.Descending => "desc",
        SortDirectionType.None => "desc",
        _ => throw new ArgumentOutOfRangeException(nameof(sortDirection), sortDirection, null)
    };
}
