/*
 * Checks that a class may sit under a requested parent. The parent must exist, the chain above and
 * below the node must fit within six levels, and the node must not already be one of the parent's
 * ancestors. The ParentId rule loads the parent into a shared field. The nested rules run only
 * when that load found a row, and they read the field instead of querying again, so the parent
 * rule must run first.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FluentValidation;
using JetBrains.Annotations;
using Microsoft.EntityFrameworkCore;
using Platform.Products.FacetClassifier.Storage;

#endregion

namespace Platform.Products.FacetClassifier.Classes.EntityChanges;

internal sealed class ClassHierarchyValidator : AbstractValidator<HierarchyNode>
{
    /// <summary>
    /// Counts every level in the chain: the parent's ancestors, the parent, the node itself and the
    /// node's descendants.
    /// </summary>
    private const int MaxHierarchyDepth = 6;
    private readonly FacetClassifierDbContext _dbContext;
    /// <summary>
    /// Set by the ParentId rule and read by the depth and recursion rules; stays null when no
    /// parent row matched.
    /// </summary>
    private Storage.Classes.Class _parentNode;

    private bool IsParentExists => _parentNode is not null;

    public ClassHierarchyValidator(FacetClassifierDbContext dbContext)
    {
        _dbContext = dbContext;

        When(
            node => node.ParentId is not null,
            () =>
            {
                RuleFor(node => node.ParentId)
                    .MustAsync(async (parentId, cancellationToken) =>
                    {
                        await LoadParentNode(parentId ?? Guid.Empty, cancellationToken);

                        return IsParentExists;
                    })
                    .WithMessage("parentNotFound");

                When(
                    _ => IsParentExists,
                    () =>
                    {
                        RuleFor(node => new { node.Id, node.ParentId })
                            .MustAsync(
                                async (x, cancellationToken) =>
                                {
                                    var parentDepth = GetParentDepth(_parentNode ?? new Storage.Classes.Class());

                                    var childrenDepth = await GetChildrenDepth(x.Id, cancellationToken);

                                    // Adds the parent chain, the node and the levels below it. For
                                    // example, a root parent (1) and a node with grandchildren (2)
                                    // give 1 + 2 + 1 = 4, which passes.
                                    return parentDepth + childrenDepth + 1 <= MaxHierarchyDepth;
                                }
                            )
                            .WithMessage("maxHierarchyDepth");

                        // Rejects making a node a child of one of its own descendants; only the
                        // loaded ancestors, at most six ids, are compared.
                        RuleFor(node => node.Id).Must(id =>
                                !GetParentIds(_parentNode ?? new Storage.Classes.Class()).ToArray().Contains(id)
                            )
                            .WithMessage("recursion");
                    }
                );
            }
        );
    }

    private async Task LoadParentNode(Guid id, CancellationToken cancellationToken)
    {
        // Loads the parent and five ancestor levels without tracking, enough for GetParentDepth to
        // count up to six levels.
        _parentNode = await _dbContext.Classes.AsQueryable()
            .AsNoTracking()
            .Include(x => x.Parent)
            .ThenInclude(x => x.Parent)
            .ThenInclude(x => x.Parent)
            .ThenInclude(x => x.Parent)
            .ThenInclude(x => x.Parent)
            .SingleOrDefaultAsync(x => x.Id == id, cancellationToken);
    }

    /// <summary>
    /// Returns the number of levels below the node among the five loaded: 0 without children, 1
    /// with children only, 2 when some grandchild exists, and so on. An empty id yields 0.
    /// </summary>
    private async Task<int> GetChildrenDepth(Guid id, CancellationToken cancellationToken)
    {
        var depth = 0;

        if (id == Guid.Empty)
        {
            return depth;
        }

        var theEntity = await _dbContext.Classes.AsQueryable()
            .AsNoTracking()
            .Include(x => x.Children)
            .ThenInclude(x => x.Children)
            .ThenInclude(x => x.Children)
            .ThenInclude(x => x.Children)
            .ThenInclude(x => x.Children)
            .SingleOrDefaultAsync(x => x.Id == id, cancellationToken);

        if (theEntity?.Children?.Any() is true)
        {
            depth++;

            foreach (var child in theEntity.Children)
            {
                if (child.Children?.Any() is true)
                {
                    // Keeps the deepest branch; a child that has children puts at least two levels
                    // below the node.
                    depth = Math.Max(depth, 1 + LevelsBelow(child));
                }
            }
        }

        return depth;

        static int LevelsBelow(Storage.Classes.Class node) =>
            node.Children?.Any() is true ? 1 + node.Children.Max(LevelsBelow) : 0;
    }

    /// <summary>
    /// Counts the node plus each loaded Parent above it, so a root counts 1.
    /// </summary>
    private int GetParentDepth([NotNull] Storage.Classes.Class node)
    {
        var depth = 1;

        if (node.Parent is not null)
        {
            depth += GetParentDepth(node.Parent);
        }

        return depth;
    }

    /// <summary>
    /// Yields ancestor ids root first, ending with the node's own id.
    /// </summary>
    private IEnumerable<Guid> GetParentIds([NotNull] Storage.Classes.Class node)
    {
        if (node.Parent is not null)
        {
            foreach (var id in GetParentIds(node.Parent))
            {
                yield return id;
            }
        }

        yield return node.Id;
    }
}
