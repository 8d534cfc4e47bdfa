/*
 * Answers a MediatR query for one cut by language and id. It reads without change tracking,
 * filters through the normalized key match, loads the cut's feature links and maps the stored
 * entity to the returned Cut.
 */
using Core.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Platform.Products.FacetClassifier.Storage;
using Platform.Products.FacetClassifier.Storage.Cuts;

namespace Platform.Products.FacetClassifier.Cuts.GetByKey
{
    public record Query(string LanguageId, string Id)
        : Key(LanguageId, Id), IRequest<Cut>;

    public sealed class QueryHandler(FacetClassifierDbContext dbContext)
        : IRequestHandler<Query, Cut>
    {
        private readonly FacetClassifierDbContext _dbContext = dbContext;

        public async Task<Cut> Handle(Query request, CancellationToken cancellationToken)
        {
            // Single-or-default throws when more than one row matches the key and gives null when
            // none does; the null case becomes NotFoundException below.
            var entity = await _dbContext.Cuts.AsNoTracking().AsQueryable()
                .WhereKey(request)
                .Include(c => c.CutFeatures)
                .SingleOrDefaultAsync(cancellationToken)
                .ConfigureAwait(false);
            if (entity == null)
                throw new NotFoundException();

            return Cut.FromStorageEntity(entity);
        }
    }
}
