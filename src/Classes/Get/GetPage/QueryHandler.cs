/*
 * Returns one page of classifier classes from the database, filtered by ids, parent, a name
 * substring and locality. The filtered set is counted before it is sorted and sliced, so the total
 * covers every match and not just the page. For the loaded page only, brand names come from a
 * mediator query and child counts from a second database query. Each class is then built through
 * ClassFactory with its parent's id and name, a child collection holding only a count, and the
 * brand name map.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Core.Contracts;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Platform.Products.FacetClassifier.Brands;
using Platform.Products.FacetClassifier.Storage;

namespace Platform.Products.FacetClassifier.Classes.Get.GetPage;

public sealed class QueryHandler : IRequestHandler<Contracts.Classes.Get.GetPage.Query, PageableReadOnlyCollection<Contracts.Classes.Get.Class>>
{
    private readonly FacetClassifierDbContext _dbContext;
    private readonly IMediator _mediator;

    public QueryHandler(FacetClassifierDbContext dbContext, IMediator mediator)
    {
        _dbContext = dbContext;
        _mediator = mediator;
    }

    public async Task<PageableReadOnlyCollection<Contracts.Classes.Get.Class>> Handle(
        Contracts.Classes.Get.GetPage.Query request,
        CancellationToken cancellationToken)
    {
        // Skip multiplies current by pageSize, so current acts as a zero-based page index: current
        // 2 with pageSize 20 skips 40 rows.
        var (current, pageSize) = request.As<IPageableRequest>().GetNormalizedValues();

        var query = _dbContext.Classes.AsNoTracking().AsQueryable();

        // A null Ids list means no id filter, while an empty list matches no class.
        if (request.Ids != null)
        {
            query = query.Where(c => request.Ids.Contains(c.Id));
        }

        if (request.ParentId is not null || !string.IsNullOrWhiteSpace(request.NameContains))
        {
            // Parent is loaded when ParentId is given or a name search spans every level. Root
            // classes listed without either have no parent to load.
            query = query.Include(c => c.Parent);
        }

        // A name search matches case-insensitively anywhere in the name through ILike with
        // wildcards on both sides, across all levels unless ParentId narrows it.
        if (!string.IsNullOrWhiteSpace(request.NameContains))
        {
            query = query.Where(x => EF.Functions.ILike(x.Name, string.Format("%{0}%", request.NameContains)));

            if (request.ParentId is not null)
            {
                query = query.Where(c => c.ParentId == request.ParentId);
            }
        }
        else
        {
            // Without a name search the parent filter always applies, so a null ParentId returns
            // only root classes.
            query = query.Where(cfs => cfs.ParentId == request.ParentId);
        }

        if (!string.IsNullOrWhiteSpace(request.LocalityId))
        {
            query = query.Where(x => x.LocalityId == request.LocalityId);
        }
        
        // The count is taken before ordering and paging, so TotalCount reflects the whole filtered
        // set.
        var totalCount = (uint)await query.CountAsync(cancellationToken);

        // With SortType.NoSort, rows are ordered by name, descending only when Desc is requested.
        // For the date sorts, any direction other than Asc sorts descending, including a NoSort
        // direction. Any other SortBy value throws.
        query = request.SortBy switch
        {
            Contracts.Classes.Get.GetPage.SortType.NoSort =>
                request.SortDirection is SortDirectionType.NoSort or SortDirectionType.Asc
                    ? query.OrderBy(bj => bj.Name)
                    : query.OrderByDescending(bj => bj.Name),
            Contracts.Classes.Get.GetPage.SortType.CreatedAt => request.SortDirection is SortDirectionType.Asc
                ? query.OrderBy(bj => bj.CreatedAt)
                : query.OrderByDescending(bj => bj.CreatedAt),
            Contracts.Classes.Get.GetPage.SortType.UpdatedAt => request.SortDirection is SortDirectionType.Asc
                ? query.OrderBy(bj => bj.UpdatedAt)
                : query.OrderByDescending(bj => bj.UpdatedAt),
            _ => throw new ArgumentOutOfRangeException(nameof(request.SortBy), request.SortBy, null)
        };

        var rawClasses = await query
            .Skip((int)(current * pageSize))
            .Take((int)pageSize)
            .ToArrayAsync(cancellationToken);
        
        var ids = rawClasses
            .Select(x => x.Id)
            .ToArray();

        var brandNamesMap = await GetBrandNamesMap(rawClasses, cancellationToken);
        var childrenCountMap = await GetChildrenCountMap(ids, cancellationToken);

        // Classes with no children are missing from the count map and get 0. Parent stays null
        // whenever Include was not applied.
        var classes = rawClasses.Select(@class => ClassFactory.FromStorageEntity(@class,
            @class.Parent is null
                ? null
                : new IdName
                {
                    Id = @class.Parent.Id,
                    Name = @class.Parent.Name,
                },
            new PageableReadOnlyCollection<Contracts.Classes.Get.Class>(
                childrenCountMap.TryGetValue(@class.Id, out var childrenCount) ? childrenCount : 0,
                Array.Empty<Contracts.Classes.Get.Class>()),
            brandNamesMap)
        );

        // The Select above is lazy, so ClassFactory runs only when ToImmutableArray enumerates it.
        return new PageableReadOnlyCollection<Contracts.Classes.Get.Class>
        {
            TotalCount = totalCount,
            Items = classes.ToImmutableArray()
        };
    }

    /// <summary>
    /// When no class on the page has a brand, the mediator is not called at all. Brand ids are
    /// de-duplicated before the query.
    /// </summary>
    private async Task<IDictionary<Guid, string>> GetBrandNamesMap(ICollection<Storage.Classes.Class> rawClasses, CancellationToken cancellationToken)
    {
        if (rawClasses.Any(x => x.BrandId is not null))
        {
            var ids = rawClasses.Where(c => c.BrandId is not null).Select(c => c.BrandId!.Value).Distinct().ToImmutableArray();
            var brands = await _mediator.Send(new Brands.GetList.Query(ids), cancellationToken);
            return brands.ToDictionary(x => x.Id, x => x.Name);
        }

        return new Dictionary<Guid, string>();
    }
    
    /// <summary>
    /// Loads parent and child id pairs for children of the page's classes and counts them in memory
    /// per parent. Only parents with at least one child get an entry, and empty ids yield an empty
    /// map.
    /// </summary>
    private async Task<IDictionary<Guid, int>> GetChildrenCountMap(ICollection<Guid> ids, CancellationToken cancellationToken)
    {
        var rawChildren = await _dbContext.Classes
            .AsNoTracking()
            .AsQueryable()
            .Where(x => x.ParentId != null)
            .Where(x => ids.Contains(x.ParentId!.Value))
            .Select(x => new { x.ParentId, x.Id })
            .ToArrayAsync(cancellationToken);

        return rawChildren
            .GroupBy(x => x.ParentId)
            .ToDictionary(x => x.Key!.Value, x => x.Count());
    }
}
