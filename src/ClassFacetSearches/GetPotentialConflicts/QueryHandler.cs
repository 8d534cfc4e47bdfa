/*
 * Finds sibling classes whose facet search in the same language shares at least one included
 * feature query string with a given definition. The definition comes from the request, or else is
 * loaded by the request's class and language key. The sibling ids come from another MediatR query.
 * The overlap test then runs in memory over the rows fetched for those siblings.
 */
using System.Collections.Immutable;
using Core.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Platform.Products.FacetClassifier.Contracts.ClassFacetSearches.GetPotentialConflicts;
using Platform.Products.FacetClassifier.Storage;
using Platform.Products.FacetClassifier.Storage.ClassFacetSearches;
using Definition = Platform.Products.FacetClassifier.Contracts.ClassFacetSearches.Definition;

namespace Platform.Products.FacetClassifier.ClassFacetSearches.GetPotentialConflicts;

public sealed class QueryHandler : IRequestHandler<Query, IReadOnlyCollection<ResultElement>>
{
    private readonly FacetClassifierDbContext _dbContext;
    private readonly IMediator _mediator;

    public QueryHandler(FacetClassifierDbContext dbContext, IMediator mediator)
    {
        _dbContext = dbContext;
        _mediator = mediator;
    }

    public async Task<IReadOnlyCollection<ResultElement>> Handle(Query request, CancellationToken cancellationToken)
    {
        // A definition in the request is used as it is, and only otherwise is the stored one read
        // by key. SingleOrDefaultAsync throws if the key matches more than one row.
        var selfDefinition = request.Definition is not null
            ? request.Definition
            : await _dbContext.ClassFacetSearches
                .AsQueryable()
                .AsNoTracking()
                .WhereKey(request)
                .Select(facetSearch => facetSearch.Definition)
                .AsAsyncEnumerable()
                .Select(Definition.FromStorageEntity)
                .SingleOrDefaultAsync(cancellationToken);

        // Reached when the request carries no definition and none is stored under its key.
        if (selfDefinition is null)
            throw new NotFoundException();

        // A group whose IsExcluded is null counts as included, and a null Query adds nothing.
        // Example: groups {[a,b]} and {excluded, [c]} give [a,b].
        var selfDefinitionFeatures = selfDefinition.FeaturesQuery
            .Where(group => !group.IsExcluded.GetValueOrDefault())
            .SelectMany(group => group.Query ?? ImmutableArray<string>.Empty)
            .ToImmutableArray();

        var siblingClassIds = await _mediator.Send(new Classes.Get.GetListOfSiblingIds.Query(request.ClassId), cancellationToken);

        // Only the class id and definition are fetched. The Contains call becomes an SQL IN over
        // the sibling ids.
        var filteredFacetSearches = await _dbContext.ClassFacetSearches
            .AsQueryable()
            .AsNoTracking()
            .Where(facetSearch => siblingClassIds.Contains(facetSearch.ClassId)
                                  && facetSearch.LanguageId == request.LanguageId)
            .Select(facetSearch => new { facetSearch.ClassId, facetSearch.Definition })
            .ToListAsync(cancellationToken);

        return filteredFacetSearches
            .Where(facetSearch => DefinitionsHasPossibleIntersection(selfDefinitionFeatures, facetSearch.Definition))
            .Select(facetSearch => new ResultElement(facetSearch.ClassId))
            .ToImmutableArray();
    }

    /// <summary>
    /// Compares with the default string comparer, which is exact and case-sensitive. So [a,b] and
    /// [B,c] do not intersect, while [a,b] and [b] do.
    /// </summary>
    private static bool DefinitionsHasPossibleIntersection(
        IReadOnlyCollection<string> firstFeatures,
        Storage.ClassFacetSearches.Definition secondDefinition)
    {
        return firstFeatures
            .Intersect(secondDefinition.FeaturesQuery
                .Where(group => !group.IsExcluded.GetValueOrDefault())
                .SelectMany(group => group.Query))
            .Any();
    }
}
