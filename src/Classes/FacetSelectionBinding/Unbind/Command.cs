/*
 * Request to unbind a facet selection from a class, answered with total and affected counts. Its
 * Validator includes the AbstractCommand validator's rules and adds an asynchronous database check
 * that a selection with the given id exists, reporting "notFound" when none does.
 */
using Core.Contracts;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Platform.Products.FacetClassifier.Storage;
using Platform.Products.FacetClassifier.Storage.FacetSelections;

namespace Platform.Products.FacetClassifier.Classes.FacetSelectionBinding.Unbind;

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
            RuleFor(x => x.FacetSelectionId)
                .MustAsync(async (id, ct) => await dbContext
                          .FacetSelections
                          .AsQueryable()
                          .AnyAsync(fs => fs.Id == id, ct)
                 ).WithMessage("notFound");
        }
    }
}
