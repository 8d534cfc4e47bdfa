/*
 * Loads one class by id, together with its parent, its children and the children's own children,
 * without change tracking. It throws NotFoundException when the id is unknown. If the class has a
 * brand, it sends a mediator request to fetch that brand's name. ClassFactory.FromStorageEntity
 * then builds the contract object from the entity, an id-and-name pair for the parent, an empty
 * children page and the brand name map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Core.Contracts;
using Core.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Platform.Products.FacetClassifier.Brands;
using Platform.Products.FacetClassifier.Contracts.Classes.Get.GetById;
using Platform.Products.FacetClassifier.Storage;

namespace Platform.Products.FacetClassifier.Classes.Get.GetById;

public sealed class QueryHandler : IRequestHandler<Query, Contracts.Classes.Get.Class>
{
    private readonly FacetClassifierDbContext _dbContext;
    private readonly IMediator _mediator;

    public QueryHandler(FacetClassifierDbContext dbContext, IMediator mediator)
    {
        _dbContext = dbContext;
        _mediator = mediator;
    }

    public async Task<Contracts.Classes.Get.Class> Handle(Query request, CancellationToken cancellationToken)
    {
        // SingleOrDefaultAsync returns null when no row matches the id, and throws if more than
        // one row does.
        var theEntity = await _dbContext.Classes.AsQueryable()
            .AsNoTracking()
            .Include(c => c.Parent)
            .Include(c => c.Children)
            .ThenInclude(cfn => cfn.Children)
            .SingleOrDefaultAsync(c => c.Id == request.Id, cancellationToken);

        if (theEntity is null)
        {
            throw new NotFoundException();
        }

        var brandNamesMap = new Dictionary<Guid, string>();

        // For a class with no brand the map stays empty, so the factory receives no brand names.
        if (theEntity.BrandId.HasValue)
        {
            var brand = await _mediator.Send(new Brands.GetById.Query(theEntity.BrandId.Value), cancellationToken);

            brandNamesMap.Add(brand.Id, brand.Name);
        }

        // The children page holds only a count taken from theEntity.Children.Count, with no items.
        // For example, a class with three children gets a count of 3 and an empty list.
        return ClassFactory.FromStorageEntity(theEntity, theEntity.Parent is not null
            ? new IdName { Id = theEntity.Parent.Id, Name = theEntity.Parent.Name }
            : null, new PageableReadOnlyCollection<Contracts.Classes.Get.Class>(theEntity.Children.Count, Enumerable.Empty<Contracts.Classes.Get.Class>()), brandNamesMap);
    }
}
