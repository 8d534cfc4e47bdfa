/*
 * Returns one page of features, optionally filtered by language, together with the total count of
 * the filtered set.
 */
using System.Data;
using Core.Contracts;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Platform.Products.FacetClassifier.Contracts.Features.GetPage;

namespace Platform.Products.FacetClassifier.Features.GetPage;

/// <seealso cref="Query"/>
public sealed class QueryHandler : IRequestHandler<Query, PageableReadOnlyCollection<Contracts.Features.Feature>>
{
    readonly Storage.FacetClassifierDbContext _dbContext;

    /// <inheritdoc />
    public QueryHandler(Storage.FacetClassifierDbContext dbContext) =>
        _dbContext = dbContext;

    /// <inheritdoc />
    public async Task<PageableReadOnlyCollection<Contracts.Features.Feature>> Handle
        (
            Query request,
            CancellationToken cancellationToken
        )
    {
        var entitiesQuery = _dbContext.Features.AsNoTracking();
        // A null or whitespace LanguageId means no filter; otherwise it is trimmed and lowercased
        // to match how Create stores it.
        if (string.IsNullOrWhiteSpace(request.LanguageId) == false)
        {
            var languageId = request.LanguageId.Trim().ToLowerInvariant();
            entitiesQuery = entitiesQuery.Where(c => c.LanguageId == languageId);
        }

        // The count is taken before Skip and Take, so it covers every matching feature rather than
        // just the current page.
        var totalCount = await entitiesQuery.CountAsync(cancellationToken);
        var (pageNumber, pageSize) = request.As<IPageableRequest>().GetNormalizedValues();

        // Ordering by LanguageId and then Id keeps page boundaries stable between calls. Page
        // numbers start at zero: page 2 with size 20 skips 40 rows and returns rows 41 to 60.
        var results = await entitiesQuery
            .OrderBy(c => c.LanguageId)
            .ThenBy(c => c.Id)
            .Skip((int) (pageNumber * pageSize))
            .Take((int) pageSize)
            .ToArrayAsync(cancellationToken);

        return new PageableReadOnlyCollection<Contracts.Features.Feature>
        (
            totalCount,
            results.Select
            (
                x => new Contracts.Features.Feature
                (
                    Id: x.Id,
                    LanguageId: x.LanguageId
                )
            )
        );
    }
}
