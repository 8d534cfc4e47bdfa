/*
 * Finds a class's siblings. It loads the class with its parent and the parent's children in one
 * query, and throws NotFoundException when no class matches. It then detaches the loaded entities
 * and returns the parent's child ids without the class's own. A class with no parent yields an
 * empty array.
 */
using System.Linq;

using Core.Exceptions;

using Microsoft.EntityFrameworkCore;

using System.Collections.Generic;
using System.Collections.Immutable;
using System.Threading;
using System.Threading.Tasks;

using MediatR;

using Platform.Products.FacetClassifier.Storage;
using Platform.Products.FacetClassifier.Storage.Classes;

namespace Platform.Products.FacetClassifier.Classes.Get.GetListOfSiblingIds;

public sealed class QueryHandler: IRequestHandler<Query, IReadOnlyCollection<System.Guid>>
{
    private readonly FacetClassifierDbContext _dbContext;

    public QueryHandler(FacetClassifierDbContext dbContext)
    {
        _dbContext = dbContext;
    }
	public async Task<IReadOnlyCollection<System.Guid>> Handle (Query request, CancellationToken cancellationToken)
	{
        Class? classWithParentAndSiblings = await _dbContext.Classes
            .AsQueryable()
            .Where(@class => @class.Id == request.ClassId)
            .Include(@class => @class.Parent)
            .ThenInclude(parentClass => parentClass!.Children)
            .SingleOrDefaultAsync(cancellationToken)
        ;

        if(classWithParentAndSiblings == null) {
            throw new NotFoundException();
        }

        // Detaching stops the context from tracking this graph, so later work on the same context
        // does not treat these instances as loaded entities.
        DetachFromDbContext(classWithParentAndSiblings);

        if(classWithParentAndSiblings.Parent == null) {
            return ImmutableArray<System.Guid>.Empty;
        }

        // For example, if the parent has children A, B and C and B is requested, the result is A
        // and C.
        return classWithParentAndSiblings.Parent.Children
            .Select(sibling => sibling.Id)
            .Where(siblingId => siblingId != classWithParentAndSiblings.Id)
            .ToImmutableArray();
	}

    /// <summary>
    /// The class also appears among the parent's children, so it is detached once more in the loop.
    /// </summary>
    private void DetachFromDbContext(Class @class) {
        _dbContext.Entry(@class).State = EntityState.Detached;
        if(@class.Parent is not null) {
            _dbContext.Entry(@class.Parent).State = EntityState.Detached;
            foreach (Class child in @class.Parent.Children) {
                _dbContext.Entry(child).State = EntityState.Detached;
            }
        }
    }
}
