/*
 * Turns a facet selection into one sorted page of classes. A mediator request first yields the
 * automatic and expert class id maps for the selection. Those ids drive an untracked database load
 * of the classes with their parent and children. A second mediator request resolves brand names
 * for the brand ids the loaded classes carry. Each class becomes a result element tagged by which
 * maps hold it, and the elements are sorted in memory by the chosen count and then paged.
 */
using System.Diagnostics.CodeAnalysis;
using Core.Contracts;
using Microsoft.EntityFrameworkCore;
using System.Collections.Immutable;
using Core.Exceptions;
using Platform.Products.FacetClassifier.Brands;
using Platform.Products.FacetClassifier.Brands.GetList;
using Platform.Products.FacetClassifier.Classes.Get.GetIdsForSelection;
using Platform.Products.FacetClassifier.Storage;
using Platform.Products.FacetClassifier.Storage.Classes;
using MediatR;
namespace Platform.Products.FacetClassifier.Classes.Get.GetByFacetSelections;

public sealed class QueryHandler : IRequestHandler<Query, PageableReadOnlyCollection<ResultElement>>
{
    private readonly FacetClassifierDbContext _dbContext;
    private readonly IMediator _mediator;

    public QueryHandler(
        FacetClassifierDbContext dbContext,
        IMediator mediator)
    {
        _dbContext = dbContext;
        _mediator = mediator;
    }

    public async Task<PageableReadOnlyCollection<ResultElement>> Handle(
        Query request,
        CancellationToken cancellationToken)
    {
        // The result holds two maps keyed by class id, AutomaticClasses and ExpertClasses, and a
        // class may appear in both.
        var classFacetsCountMap = await GetClassFacetsCountMap(request, cancellationToken);

        // Union drops duplicates, so automatic {A, B} and expert {B, C} give A, B, C.
        var classIds = classFacetsCountMap
            .AutomaticClasses
            .Keys
            .Union(classFacetsCountMap.ExpertClasses.Keys)
            .ToArray();

        // An empty selection returns an empty collection without querying the database.
        if (classIds.Length == 0)
        {
            return new();
        }
        
        var (page, pageCount) = ((IPageableRequest)request).GetNormalizedValues();

        var rawClassesQuery = _dbContext
            .Classes
            .AsNoTracking()
            .Include(c => c.Parent)
            .Include(c => c.Children)
            .Where(c => classIds.Contains(c.Id));

        // Counts only classes stored under the ids, so ids without a row are left out of
        // TotalCount.
        var rawClassesTotalCount = (uint)await rawClassesQuery
            .CountAsync(cancellationToken);
        
        // Paged after the sort below, which orders by the counts from the selection.
        var rawClasses = await rawClassesQuery
            .ToArrayAsync(cancellationToken);

        var brandNamesMap = await GetBrandNamesMap(rawClasses, cancellationToken);

        var resultElements = rawClasses
            .Select(@class => ResultElement.FromStorageEntity(
                @class,
                brandNamesMap,
                GetClassType(@class.Id, classFacetsCountMap),
                classFacetsCountMap.ExpertClasses,
                classFacetsCountMap.AutomaticClasses));

        // An Unspecified direction sorts ascending like Asc; any other SortBy value throws.
        resultElements = request.SortBy switch
        {
            SortType.FacetsAutomaticCountFromCurrentSelection =>
                request.SortDirection is SortDirectionType.Asc or SortDirectionType.Unspecified
                    ? resultElements.OrderBy(x => x.FacetsCountFromCurrentSelection.Automatic)
                    : resultElements.OrderByDescending(x => x.FacetsCountFromCurrentSelection.Automatic),
            SortType.FacetsExpertCountFromCurrentSelection =>
                request.SortDirection is SortDirectionType.Asc or SortDirectionType.Unspecified
                    ? resultElements.OrderBy(x => x.FacetsCountFromCurrentSelection.Expert)
                    : resultElements.OrderByDescending(x => x.FacetsCountFromCurrentSelection.Expert),
            _ => throw new ArgumentOutOfRangeException(nameof(request.SortBy), request.SortBy, null)
        };

        // Page is zero-based: page 2 with pageCount 10 skips 20 elements and returns the 21st to
        // 30th.
        return new PageableReadOnlyCollection<ResultElement>
        {
            TotalCount = rawClassesTotalCount,
            Items = resultElements
                .Skip((int)(page * pageCount))
                .Take((int)pageCount)
                .ToImmutableArray()
        };
    }

    private async Task<Result> GetClassFacetsCountMap(
        Query request,
        CancellationToken cancellationToken)
    {
        // The sort settings travel with the selection id into the id lookup.
        return await _mediator.Send(new GetIdsForSelection.Query(
            request.FacetSelectionId,
            request.SortBy,
            request.SortDirection), cancellationToken);
    }

    private async Task<IDictionary<Guid, string>> GetBrandNamesMap(
        ICollection<Storage.Classes.Class> rawClasses,
        CancellationToken cancellationToken)
    {
        // Skips the brand request when no loaded class has a brand.
        if (!rawClasses.Any(c => c.BrandId is not null))
        {
            return new Dictionary<Guid, string>();
        }
        
        // Distinct keeps each brand id once even when several classes share a brand.
        var brandIds = rawClasses
            .Where(c => c.BrandId is not null)
            .Select(c => c.BrandId!.Value)
            .Distinct()
            .ToImmutableArray();

        var brands = await _mediator.Send(new Brands.GetList.Query(brandIds), cancellationToken);

        // ToDictionary throws if the brand list holds two entries with the same Id.
        return brands
            .ToDictionary(x => x.Id, x => x.Name);
    }
    
    /// <summary>
    /// Maps membership in the two maps to a class type, e.g. a class only in ExpertClasses gives
    /// Expert. Every class loaded in Handle came from the union of both maps, so None is not
    /// reached there.
    /// </summary>
    private static ClassType GetClassType(
        Guid classId,
        Result classMap)
    {
        var isAutomatic = classMap.AutomaticClasses.TryGetValue(classId, out _);
        var isExpert = classMap.ExpertClasses.TryGetValue(classId, out _);

        return (isExpert, isAutomatic) switch
        {
            (true, true) => ClassType.ExpertAndAutomatic,
            (true, false) => ClassType.Expert,
            (false, true) => ClassType.Automatic,
            _ => ClassType.None
        };
    }
}
