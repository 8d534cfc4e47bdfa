/*
 * Removes every feature that has no linked cut features, then reports the deletions to the audit
 * trail. The deletions are grouped per language, so each language gets one audit command.
 */
using System.Data;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Platform.Products.FacetClassifier.EntityChangesAudit;

namespace Platform.Products.FacetClassifier.Features.DeleteAllNotLinked;

/// <seealso cref="Command"/>
public sealed class CommandHandler : AsyncRequestHandler<Command>
{
    /// <inheritdoc />
    public CommandHandler
        (
            IMediator mediator,
            Storage.FacetClassifierDbContext dbContext
        )
    {
        _mediator = mediator;
        _dbContext = dbContext;
    }

    /// <inheritdoc />
    protected override async Task Handle
        (
            Command request,
            CancellationToken cancellationToken
        )
    {
        // The whole matching set is loaded into memory, because the same list is needed both for
        // removal and for building the audit values afterwards.
        var entitiesToDelete = await _dbContext
            .Features
            .AsQueryable()
            .Where(f => f.CutFeatures.Any() == false)
            .ToListAsync(cancellationToken);

        // If nothing matches, the save has no changes and the loop below sends no audit commands.
        _dbContext.RemoveRange(entitiesToDelete);
        await _dbContext.SaveChangesAsync(cancellationToken);

        // For example, deleting two "en" features and one "de" feature sends two commands: one
        // listing two values and one listing a single value. Each uses CancellationToken.None, so
        // they still go out after the save.
        foreach (var changedForLanguage in entitiesToDelete.GroupBy(x => x.LanguageId))
            await _mediator.Send
            (
                new EntityChangesAudit.FeatureChangedList.Command
                (
                    LanguageId: changedForLanguage.Key,
                    ChangedValues: changedForLanguage
                        .Select
                        (
                            x => new ChangedValue
                            (
                                Value: x.Id,
                                ChangeType: ChangeType.Delete
                            )
                        )
                        .ToArray()
                ),
                CancellationToken.None
            );
    }

    readonly IMediator _mediator;
    readonly Storage.FacetClassifierDbContext _dbContext;
}
