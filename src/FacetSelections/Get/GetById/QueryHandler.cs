/*
 * Loads one facet selection and turns it into a Result, first gathering display names for the
 * class, brand and facet ids its filters refer to.
 */
using Core.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Platform.Products.FacetClassifier.Storage;

namespace Platform.Products.FacetClassifier.FacetSelections.Get.GetById;

public sealed class QueryHandler : IRequestHandler<Query, Result>
{
    private readonly FacetClassifierDbContext _dbContext;
    private readonly IMediator _mediator;

    public QueryHandler(FacetClassifierDbContext dbContext, IMediator mediator)
    {
        _dbContext = dbContext;
        _mediator = mediator;
    }

    /// <summary>
    /// Class names come from the database, brand names from the brand view and facet names from
    /// the products platform; each lookup is skipped when the filters name no such id. An id that
    /// is not found keeps a null name.
    /// </summary>
    public async Task<Result> Handle(Query request, CancellationToken cancellationToken)
    {
        // Read without tracking because nothing is written back. A missing id ends in
        // NotFoundException.
        var theEntity = await _dbContext.FacetSelections
            .AsNoTracking()
            .SingleOrDefaultAsync(fs => fs.Id == request.Id, cancellationToken);

        if (theEntity is null)
        {
            throw new NotFoundException();
        }

        var filters = theEntity.Definition.Filters;

        // Contains over the id list becomes a single database lookup. A null or empty ClassIds
        // gives an empty map without any query.
        var classNamesMap = filters.ClassIds?.Any() == true
            ? await _dbContext.Classes
                .AsNoTracking()
                .Where(c => filters.ClassIds.Contains(c.Id))
                .ToDictionaryAsync(c => c.Id, c => c.Name, cancellationToken)
            : new Dictionary<Guid, string>();

        // Brand names go through Brands.GetList, which drops ids missing from the brand view.
        var brandNamesMap = filters.BrandIds?.Any() == true
            ? (await _mediator.Send(new Brands.GetList.Query(filters.BrandIds), cancellationToken))
                .ToDictionary(b => b.Id, b => b.Name)
            : new Dictionary<Guid, string>();

        var facetNamesMap = filters.FacetIds?.Any() == true
            ? (await _mediator.Send(new Platform.Products.Contracts.Facets.GetByIds.Query(filters.FacetIds), cancellationToken))
                .ToDictionary(f => f.Id, f => f.Name)
            : new Dictionary<Guid, string>();

        // TryAdd keeps the names already found and adds the remaining ids with null. For example,
        // ClassIds [A, B] with only A stored yields A with its name and B with null.
        foreach (var id in filters.ClassIds ?? []) classNamesMap.TryAdd(id, null);
        foreach (var id in filters.BrandIds ?? []) brandNamesMap.TryAdd(id, null);
        foreach (var id in filters.FacetIds ?? []) facetNamesMap.TryAdd(id, null);

        return Result.FromStorageEntity(theEntity, classNamesMap, brandNamesMap, facetNamesMap);
    }
}
