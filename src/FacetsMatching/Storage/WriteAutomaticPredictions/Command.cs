/*
 * Carries a batch of automatic class predictions to write. Its validator checks that every
 * predicted class id exists in the database's Classes set.
 */
using System.Collections.Immutable;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

using Platform.Products.FacetClassifier.Storage;

namespace Platform.Products.FacetClassifier.FacetsMatching.Storage.WriteAutomaticPredictions;

public record Command(
    IReadOnlyCollection<AutomaticClassPrediction> Predictions) : IRequest
{
    public sealed class Validator : AbstractValidator<Command>
    {
        public Validator(FacetClassifierDbContext dbContext)
        {
            RuleFor(x => x.Predictions)
                .MustAsync(async (predictions, cancellationToken) =>
                {
                    // Ids are deduplicated so the count comparison holds when predictions share a
                    // class. For ids X, X, Y there are 2 requested ids, and the rule passes only
                    // if 2 rows match. An empty batch gives 0 and 0, so it passes.
                    var requestedClassIds = predictions
                        .Select(p => p.AutomaticClassId)
                        .Distinct()
                        .ToImmutableArray();
                    var foundClassCount = await dbContext.Classes
                        .CountAsync(c => requestedClassIds.Contains(c.Id), cancellationToken);
                    return foundClassCount == requestedClassIds.Length;
                })
                .WithMessage("notFound");
        }
    }
}
