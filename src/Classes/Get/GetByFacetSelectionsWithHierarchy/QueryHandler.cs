/*
 * Answers a facet-selection query with one page of classes arranged into at most two levels. It
 * asks the mediator for the selection's expert and automatic class maps, loads the matched classes
 * with up to five ancestor levels, and folds each class of depth three or more under its parent as
 * a child row. Brand names and direct-child counts are then fetched for every top-level and child
 * class. Each row is built into a ResultElement, sorted as the request asks, and paged in memory;
 * the two maps from the first step set each element's type and facet counts.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Core.Contracts;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Platform.Products.FacetClassifier.Brands;
using Platform.Products.FacetClassifier.Classes.Get.GetIdsForSelection;
using Platform.Products.FacetClassifier.Storage;
using Platform.Products.FacetClassifier.Storage.Classes;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Products.FacetClassifier.Classes.Get.GetByFacetSelectionsWithHierarchy;

public sealed class QueryHandler : IRequestHandler<Query, PageableReadOnlyCollection<ResultElement>>
{
    private readonly FacetClassifierDbContext _dbContext;
    private readonly IMediator _mediator;

    public QueryHandler(FacetClassifierDbContext dbContext, IMediator mediator)
    {
        _dbContext = dbContext;
        _mediator = mediator;
    }

    /// <summary>
    /// Pairs a top-level class with the matched classes folded under it; AddChild appends to the
    /// same list the row was built with.
    /// </summary>
    record ClassWithChildren(Class Class, List<Class> Children)
    {
        public void AddChild(Class @class) => Children.Add(@class);
    }
    
    public async Task<PageableReadOnlyCollection<ResultElement>> Handle(Query request, CancellationToken cancellationToken)
    {
        // Both maps are keyed by class id, and Union drops ids that are both expert and automatic,
        // so each class is loaded once.
        var classFacetsCountMap = await GetClassFacetsCountMap(request, cancellationToken);
        
        var classIds = classFacetsCountMap.AutomaticClasses.Keys.Union(classFacetsCountMap.ExpertClasses.Keys)
            .ToArray();

        // An empty selection returns an empty collection without touching the database.
        if (classIds.Length == 0)
            return new PageableReadOnlyCollection<ResultElement>();
        
        var (currentPageIndex, pageSize) = ((IPageableRequest) request).GetNormalizedValues();

        // GetClassDepth walks only the Parent links loaded by this include chain.
        var qClasses = _dbContext.Classes
            .AsNoTracking()
            .Include(c => c.Parent)
                .ThenInclude(c => c.Parent)
                .ThenInclude(c => c.Parent)
                .ThenInclude(c => c.Parent)
                .ThenInclude(c => c.Parent)
            .AsQueryable();

        var matchedClassesQuery = qClasses
            .Where(c => classIds.Contains(c.Id));

        // This counts matched classes before they are grouped, and it becomes TotalCount.
        var matchedClassesCount = await matchedClassesQuery
            .CountAsync(cancellationToken);
        
        // The top-level rows are paged after the sort below.
        var rawClasses = await matchedClassesQuery
            .ToArrayAsync(cancellationToken);
        
        var topLevelRows = new List<ClassWithChildren>();

        foreach (var c in rawClasses)
        {
            // Depth counts the class itself, so root R > A > B gives B a depth of 3, and B is
            // listed under A rather than as its own row.
            var isMultilevelClass = GetClassDepth(c) >= 3;

            var node = isMultilevelClass && c.Parent is not null ? c.Parent : c;
            
            var nodeChildren = isMultilevelClass ? [c] : new List<Class>();
            
            // Rows are keyed by the node's id. If the parent itself was matched and arrives after
            // a child, nodeChildren is empty, and the existing row is left as it is.
            var existingRow = topLevelRows.SingleOrDefault(x => x.Class.Id == node.Id);
                
            if (existingRow is null)
                topLevelRows.Add(new ClassWithChildren(node, nodeChildren));
            else if( nodeChildren.Count > 0)
                existingRow.AddChild(nodeChildren[0]);
        }

        // Flattens rows and their children into one list, so brand names and child counts each
        // take a single lookup.
        var classesWithDescendants = new List<Class>();

        foreach (var item in topLevelRows)
        {
            classesWithDescendants.Add(item.Class);
            
            foreach (var child in item.Children)
                classesWithDescendants.Add(child);
        }

        var brandNamesMap = await GetBrandNamesMap(classesWithDescendants, cancellationToken);
        
        // Counts every direct child in storage, whether or not it was matched.
        var childrenCountMap = await GetChildrenCountMap(classesWithDescendants.Select(x => x.Id).ToArray(), cancellationToken);

        // Lazy projection, run during the sort below. Each child element gets an empty item list,
        // but its stored child count is still reported.
        var items = topLevelRows.Select(item =>
            ResultElement.FromStorageEntity(
                item.Class,
                brandNamesMap,
                GetClassType(item.Class.Id, classFacetsCountMap),
                new PageableReadOnlyCollection<ResultElement>(
                    GetChildrenCount(childrenCountMap, item.Class.Id),
                    item.Children?.Select(x => ResultElement.FromStorageEntity(
                        x,
                        brandNamesMap,
                        GetClassType(x.Id, classFacetsCountMap),
                        new PageableReadOnlyCollection<ResultElement>(
                            GetChildrenCount(childrenCountMap, x.Id),
                            Enumerable.Empty<ResultElement>()),
                        classFacetsCountMap.ExpertClasses,
                        classFacetsCountMap.AutomaticClasses
                    )).ToArray() ?? Array.Empty<ResultElement>()),
                classFacetsCountMap.ExpertClasses,
                classFacetsCountMap.AutomaticClasses
            ));
        
        // Default direction sorts ascending. An unknown SortBy throws here, before any paging.
        IOrderedEnumerable<ResultElement> orderedQuery = request.SortBy switch
        {
            SortType.CreatedDate => request.SortDirection is SortDirectionType.Ascending or SortDirectionType.Default
                ? items.OrderBy(x => x.CreatedAt)
                : items.OrderByDescending(x => x.CreatedAt),
            SortType.FacetsExpertCountFromCurrentSelection =>  request.SortDirection is SortDirectionType.Ascending or SortDirectionType.Default 
                ? items.OrderBy(x => x.FacetsCountFromCurrentSelection.Expert) 
                : items.OrderByDescending(x => x.FacetsCountFromCurrentSelection.Expert),
            SortType.FacetsAutomaticCountFromCurrentSelection => request.SortDirection is SortDirectionType.Ascending or SortDirectionType.Default 
                ? items.OrderBy(x => x.FacetsCountFromCurrentSelection.Automatic)
                : items.OrderByDescending(x => x.FacetsCountFromCurrentSelection.Automatic),
            _ => throw new ArgumentOutOfRangeException(nameof(request.SortBy), request.SortBy, null)
        };
        
        // Paging runs on the sorted rows, so page index 2 with size 10 skips 20 rows and takes the
        // next 10.
        return new PageableReadOnlyCollection<ResultElement>
        {
            TotalCount = (uint) matchedClassesCount,
            Items = orderedQuery
                .Skip((int) (currentPageIndex * pageSize))
                .Take((int) pageSize)
                .ToImmutableArray()
        };
    }


    /// <summary>
    /// An id missing from the map leaves count at its default, so the result is 0.
    /// </summary>
    private int GetChildrenCount(IDictionary<Guid, int> childrenCountMap, Guid id)
    {
        childrenCountMap.TryGetValue(id, out var count);
        return count;
    }

    /// <summary>
    /// Forwards the selection id together with the sort settings to the id-lookup request.
    /// </summary>
    private async Task<GetIdsForSelection.Result> GetClassFacetsCountMap(Query request, CancellationToken cancellationToken)
    {
        return await _mediator.Send(new GetIdsForSelection.Query(
            request.FacetSelectionId, 
            request.SortBy,
            request.SortDirection
            ), cancellationToken);
    }
    
    /// <summary>
    /// Skips the mediator call when no class has a brand, and passes each brand id only once.
    /// </summary>
    private async Task<IDictionary<Guid, string>> GetBrandNamesMap(ICollection<Class> rawClasses,
        CancellationToken cancellationToken)
    {
        if (!rawClasses.Any(x => x.BrandId is not null)) 
            return new Dictionary<Guid, string>();

        var brandIds = rawClasses.Where(x => x.BrandId is not null).Select(c => c.BrandId!.Value).Distinct()
            .ToImmutableArray();

        var brands = await _mediator.Send(new Brands.GetList.Query(brandIds), cancellationToken);

        // ToDictionary throws if the returned list holds the same brand id twice.
        return brands.ToDictionary(x => x.Id, x => x.Name);
    }

    private async Task<IDictionary<Guid, int>> GetChildrenCountMap(ICollection<Guid> ids, CancellationToken cancellationToken)
    {
        // One query serves every id. Parents with no children are absent from the map and fall
        // back to 0 in GetChildrenCount.
        var rawChildren = await _dbContext.Classes
            .AsQueryable()
            .AsNoTracking()
            .Where(x => x.ParentId != null)
            .Where(x => ids.Contains(x.ParentId!.Value))
            .Select(x => new  { x.ParentId, x.Id })
            .ToArrayAsync(cancellationToken);
        
        // The null-parent filter above makes Key!.Value safe to read here.
        return rawChildren.GroupBy(x => x.ParentId).ToDictionary(x => x.Key!.Value, x => x.Count());
    }

    /// <summary>
    /// Recursive: a root is depth 1 and each loaded parent adds 1.
    /// </summary>
    private int GetClassDepth(Class @class)
    {
        var depth = 1;

        if (@class.Parent is null) 
            return depth;

        depth += GetClassDepth(@class.Parent);
        
        return depth;
    }

    private ClassType GetClassType(Guid classId, GetIdsForSelection.Result classMap)
    {
        // Only key presence matters here; the count values are ignored.
        var isExpertClass = classMap.ExpertClasses.TryGetValue(classId, out _);
        var isAutomaticClass = classMap.AutomaticClasses.TryGetValue(classId, out _);
        
        return isExpertClass && isAutomaticClass 
            ? ClassType.ExpertAndAutomatic 
            : isExpertClass 
                ? ClassType.Expert
                : isAutomaticClass
                    ? ClassType.Automatic
                    : ClassType.None;
    }
}
