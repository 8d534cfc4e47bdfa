/*
 * Bind request for attaching one facet selection to one class, answered with total and affected
 * counts. Its validator reuses the shared class and selection checks, then adds a database check
 * that the selection exists with Active status, failing with the message "notFound" otherwise.
 */
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Core.Contracts;
using Platform.Products.FacetClassifier.Storage;
using Platform.Products.FacetClassifier.Storage.FacetSelections;
using Platform.Products.FacetClassifier.Storage.Binding;

namespace Platform.Products.FacetClassifier.Classes.FacetSelectionBinding.Bind;

public record Command : AbstractCommand, IRequest<TotalAndAffectedCounts>
{
    public Command(Guid classId, Guid facetSelectionId) : base(classId, facetSelectionId)
    {
    }

    internal sealed class Validator : AbstractValidator<Command>
    {
        public Validator(FacetClassifierDbContext dbContext)
        {
            Include(new AbstractCommand.Validator(dbContext));

            // Selections in any other status, such as Bound, fail this rule, so a selection that
            // is already bound cannot be bound again.
            RuleFor(x => x.FacetSelectionId)
                .MustAsync(async (id, ct)
                    => await dbContext.FacetSelections
                        .AnyAsync(fs => fs.Id == id && fs.Status == Status.Active, ct)
                )
                .WithMessage("notFound");
        }
    }
}
