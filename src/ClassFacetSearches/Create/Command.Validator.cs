/*
 * Validates a create command for a class facet search. The class id must be non-empty and must
 * name an existing class, the language id must be 1 to 20 characters, no search may already exist
 * for the same class and language key, and a definition must be supplied. Two of these rules query
 * the database, so the validator has to be run asynchronously.
 */
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Platform.Products.FacetClassifier.Storage;
using Platform.Products.FacetClassifier.Storage.Classes;

namespace Platform.Products.FacetClassifier.ClassFacetSearches.Create;

public partial record Command
{
    public sealed class Validator : AbstractValidator<Command>
    {
        public Validator(FacetClassifierDbContext dbContext)
        {
            RuleFor(x => x.ClassId)
                .NotEmpty()
                .WithMessage("missing")
                .MustAsync(async (id, ct) => await dbContext.Classes
                                                 .AsQueryable()
                                                 .AnyAsync(c => c.Id == id, ct))
                .WithMessage("notFound");

            RuleFor(x => x.LanguageId)
                .NotNull()
                .NotEmpty().WithMessage("missing")
                .MinimumLength(1).WithMessage("tooShort")
                .MaximumLength(20).WithMessage("tooLong");

            // The whole command is passed as the composite key, so the duplicate check matches on
            // both class id and language id.
            RuleFor(x => x)
                .MustAsync(async (compositeKey, ct) => !await dbContext.ClassFacetSearches
                                                          .AsQueryable()
                                                          .WhereKey(compositeKey)
                                                          .AnyAsync(ct))
                .WithMessage("duplicate");

            RuleFor(x => x.Definition)
                .NotNull()
                .WithMessage("missing");
        }
    }
}
