/*
 * Validation rules for commands that bind or unbind a facet selection: both ids must be non-empty,
 * and the class id must match an existing class.
 */
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Platform.Products.FacetClassifier.Storage;

namespace Platform.Products.FacetClassifier.Classes.FacetSelectionBinding;

public abstract record AbstractCommand(
	Guid ClassId,
	Guid FacetSelectionId
)
{
	internal sealed class Validator : AbstractValidator<AbstractCommand>
	{
		public Validator(FacetClassifierDbContext dbContext)
		{
			RuleFor(x => x.FacetSelectionId)
				.NotEmpty().WithMessage("missing");

			// MustAsync queries Classes, so run this validator with ValidateAsync. An unknown
			// class id fails with "notFound".
			RuleFor(x => x.ClassId)
				.NotEmpty().WithMessage("missing")
				.MustAsync(
					(id, ct) => dbContext.Classes.AsQueryable().AnyAsync(c => c.Id == id, ct)
				).WithMessage("notFound");
		}
	}
}
