/*
 * Describes the request to create a facet selection and validates it. The nested validator applies
 * the selection's own validator, backed by the database context. When filters are present, it also
 * requires that they narrow the selection. The request resolves to a Guid.
 */
using FluentValidation;
using MediatR;
using Platform.Products.FacetClassifier.Facets;
using Platform.Products.FacetClassifier.FacetSelections;
using Platform.Products.FacetClassifier.FacetSelections.Changes.Create;
using Platform.Products.FacetClassifier.Storage;
using Platform.Products.FacetClassifier.Storage.FacetSelections;

namespace Platform.Products.FacetClassifier.FacetSelections.Changes.Create;

public record Command(
        Selection Selection)
    : IRequest<Guid>
{
    internal sealed class Validator : AbstractValidator<Command>
    {
        public Validator(FacetClassifierDbContext dbContext)
        {
            // Passes field-level checks of the selection to its own validator, which receives the
            // same database context.
            RuleFor(x => x.Selection)
                .SetValidator(new Selection.Validator(dbContext));

            // The filter rule is skipped when Filters is null, so a selection without filters
            // passes this check.
            When(
                x => x.Selection.Filters is not null,
                () =>
                {
                    // At least one filter must narrow the selection: some feature queries, each
                    // non-empty, or any class, brand or facet listed. A null or empty collection
                    // counts as unset.
                    RuleFor(x => x.Selection.Filters)
                        .Must(x =>
                                (x.FeaturesQuery?.Any() == true && x.FeaturesQuery.All(y => y.Query.Any()))
                                || (x.Classes?.Any() ?? false)
                                || (x.Brands?.Any() ?? false)
                                || (x.Facets?.Any() ?? false)
                        )
                        .WithMessage("notEnoughFilters");
                });
        }
    }
}
