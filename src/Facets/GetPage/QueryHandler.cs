/*
 * Returns one page of facets, optionally enriched with dynamic markup. By default the count and
 * the rows come from mediator queries against a BigQuery table. When regular storage is requested,
 * the facets are instead fetched by id through the Products GetByIds query, and all requested ids
 * are returned. If dynamic markup is requested, the facets are grouped by locality and language,
 * and one markup query is sent per group. The markup is then joined back onto the facets by id.
 */
using System.Collections.Immutable;
using System.Linq;
using Core.Contracts;
using Core.Extensions;
using Khaos.Avalanche;
using MediatR;
using Platform.Products.FacetClassifier.Contracts;
using Platform.Products.FacetClassifier.Contracts.Facets;
using Platform.Products.FacetClassifier.Facets.GetCountFromBq;
using Platform.Products.FacetClassifier.Facets.GetDynamicMarkup;
using Platform.Products.FacetClassifier.Facets.GetPageFromBq;
using Query = Platform.Products.FacetClassifier.Contracts.Facets.GetPage.Query;

namespace Platform.Products.FacetClassifier.Facets.GetPage;

public sealed class QueryHandler : IRequestHandler<Query, PageableReadOnlyCollection<Facet>>
{
    private readonly IMediator _mediator;

    public QueryHandler(IMediator mediator)
    {
        _mediator = mediator;
    }

    public async Task<PageableReadOnlyCollection<Facet>> Handle(Query request, CancellationToken cancellationToken)
    {
        var (page, pageCount) = request.As<IPageableRequest>().GetNormalizedValues();
        // The "N" format writes the selection id as 32 hex digits with no hyphens, so each facet
        // selection reads its own table. Without a selection id, the shared top table is used.
        var tableName = request.FacetSelectionId.HasValue
            ? $"facet_selection_{request.FacetSelectionId.Value:N}_facets"
            : "facets_top";

        IReadOnlyCollection<Facet> facets;
        long totalCount;
        if (!request.UseRegularStorage)
        {
            /* Найти фасеты */
            var onlyWithConflicts = request is { OnlyWithConflicts: true, UseDynamicMarkup: false };
            // Locality and language are lower-cased before querying. A null stays null.
            var localityId = request.LocalityId?.ToLowerInvariant();
            var languageId = request.LanguageId?.ToLowerInvariant();
            totalCount = await _mediator.Send(new GetCountFromBq.Query(tableName, languageId, localityId, request.NameContains, request.BrandId, request.TagId, onlyWithConflicts, request.Ids),
                cancellationToken);
            // The offset is page * pageCount. For example, page 2 with pageCount 20 skips 40 rows
            // and takes the next 20.
            facets = await _mediator.Send(new GetPageFromBq.Query(tableName, languageId, localityId, request.NameContains, request.BrandId, request.TagId, onlyWithConflicts, request.Ids,
                page * pageCount, pageCount, request.SortBy, request.SortDirection), cancellationToken);
        }
        else
        {
            // A null or empty id list yields an empty result with a count of 0. Otherwise the
            // count is the number of requested ids.
            if (request.Ids?.Any() == true)
            {
                totalCount = request.Ids.Count;
                var facetsFromRegular = await _mediator.Send(new Platform.Products.Contracts.Facets.GetByIds.Query(request.Ids),
                    cancellationToken);
                // Localization ids are lower-cased, as on the BigQuery path, so the markup
                // grouping and queries below get the same casing from either source.
                facets = facetsFromRegular
                    .Select(facet =>
                        Facet.FromIdName(facet.Id, facet.Name, facet.Gtin, new Localization(facet.Localization.LocalityId.ToLowerInvariant(), facet.Localization.LanguageId.ToLowerInvariant()))).ToImmutableArray();
            }
            else
            {
                totalCount = 0;
                facets = ImmutableArray<Facet>.Empty;
            }
        }

        if (request.UseDynamicMarkup)
        {
            var dynamicMarkupList = new List<ResultElement>();
            // Facets are processed in batches of 1000, so each markup request carries at most that
            // many facets per group.
            foreach (var facetsBatch in facets.Batch(1000))
            {
                // Within a batch, facets are grouped by locality and language pair. The groups are
                // awaited one after another, each sending one GetDynamicMarkup query. The
                // per-group result collections are flattened into one array.
                var innerDynamicMarkupList = await facetsBatch
                    .GroupBy(x => new { x.Localization.LocalityId, x.Localization.LanguageId })
                    .Select(x => new
                    {
                        x.Key.LocalityId,
                        x.Key.LanguageId,
                        Facets = x.Select(facet => new IdNameGtin(facet.Id, facet.Name, facet.Gtin)).ToArray()
                    })
                    .ToAsyncEnumerable()
                    .SelectAwaitWithCancellation(async (group, ct) =>
                        await _mediator.Send(new GetDynamicMarkup.Query(group.LocalityId.ToLowerInvariant(), group.LanguageId.ToLowerInvariant(), group.Facets), ct))
                    .Flatten()
                    .ToArrayAsync(cancellationToken);
                dynamicMarkupList.AddRange(innerDynamicMarkupList);
            }

            // This is an inner join on Id, so a facet with no markup element is dropped. A facet
            // matched by two elements appears twice. The output keeps the order of the facets.
            facets = facets.Join(dynamicMarkupList, facet => facet.Id, markup => markup.Id, (facet, markup) => facet with
                {
                    MarkedUpByCutsPercent = markup.MarkedUpByCutsPercent,
                    Cuts = markup.Cuts,
                    Features = markup.Features,
                    Classes = markup.Classes
                })
                .ToImmutableArray();

            if (request.OnlyWithConflicts)
            {
                // A facet counts as a conflict only when its markup gives both a first and a
                // second expertly predicted class.
                facets = facets.Where(x => x.Classes.ExpertlyPredicted?.First != null && x.Classes.ExpertlyPredicted?.Second != null).ToImmutableArray();
            }
        }

        /* Сформировать результат */
        return new PageableReadOnlyCollection<Facet>
        {
            TotalCount = (uint)totalCount,
            Items = facets
        };
    }
}
