using FluentValidation;
using MediatR;
using Core.Exceptions;
using Core.RabbitMqTransport.MediatR;
using Microsoft.EntityFrameworkCore;
using Platform.Products.FacetClassifier.Storage;

namespace Platform.Products.FacetClassifier.FacetSelections.Changes.Update;

public record Command(Guid Id, Selection Selection) : IRequest
{
	#region Validator

	internal sealed class Validator : AbstractValidator<Command>
	{
		public Validator(FacetClassifierDbContext dbContext)
		{
			RuleFor(x => x.Selection)
				.SetValidator(new Selection.Validator(dbContext));

			When(x => x.Selection.Filters is not null, () =>
			{
				// Requires a non-empty features query in which every group names an id, or a
				// non-empty class, brand or facet list.
				RuleFor(x => x.Selection.Filters)
					.Must(x =>
						(x.FeaturesQuery?.Any() == true && x.FeaturesQuery.All(y => y.Query.Any()))
						|| x.Classes?.Any() == true
						|| x.Brands?.Any() == true
						|| x.Facets?.Any() == true)
					.WithMessage("notEnoughFilters");
			});
		}
	}

	#endregion
}
