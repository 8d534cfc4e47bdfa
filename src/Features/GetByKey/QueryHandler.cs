/*
 * Reads one feature by key without change tracking and maps it to the API contract. A missing
 * feature raises NotFoundException.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Platform.Products.FacetClassifier.Contracts.Features.GetByKey;

namespace Platform.Products.FacetClassifier.Features.GetByKey;

/// <seealso cref="Query" />
public sealed class QueryHandler : IRequestHandler<Query, Feature>
{
    /// <inheritdoc />
    public QueryHandler(Storage.FacetClassifierDbContext dbContext) =>
        _dbContext = dbContext;

    /// <inheritdoc />
    public async Task<Feature> Handle(Query request, CancellationToken cancellationToken)
    {
        // The request key is passed to WhereKey as given, without the trim and lowercase that
        // creation applies.
        var entity = await _dbContext
            .Features
            .AsQueryable()
            .AsNoTracking()
            .WhereKey(request)
            .SingleOrDefaultAsync(cancellationToken)
          ?? throw new Core.Exceptions.NotFoundException();

        return Feature.FromStorageEntity(entity);
    }

    readonly Storage.FacetClassifierDbContext _dbContext;
}
