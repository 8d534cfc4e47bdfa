/*
 * Answers GetSuggestions.Query from the database. It builds an untracked query over features and
 * narrows it by language and Id prefix when these are given. It counts the matches, then loads one
 * Id-ordered page and returns each Id as both the id and the name.
 */
using Core.Contracts;
using Microsoft.EntityFrameworkCore;
using Platform.Products.FacetClassifier.Storage;
using Platform.Products.FacetClassifier.Storage.Features;

namespace Platform.Products.FacetClassifier.Features.GetSuggestions;
/// <summary>
///     Query handler
/// </summary>
public sealed class QueryHandler : IRequestHandler<Query, PageableReadOnlyCollection<IdName<string>>>
{
    private readonly FacetClassifierDbContext _dbContext;

    public QueryHandler(FacetClassifierDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<PageableReadOnlyCollection<IdName<string>>> Handle(Query request, CancellationToken cancellationToken)
    {
        IQueryable<Storage.Features.Feature> queryable = _dbContext.Features
            .AsQueryable()
            .AsNoTracking();
        // A null or whitespace-only language skips the filter; otherwise it is trimmed and
        // lowercased, so " EN " matches rows stored as "en".
        if (!string.IsNullOrWhiteSpace(request.LanguageId))
        {
            var language = request.LanguageId
                .Trim()
                .ToLowerInvariant();
            queryable = queryable.Where(f => f.LanguageId == language);
        }

        if (!string.IsNullOrWhiteSpace(request.Name))
        {
            // Case-insensitive prefix match through ILike; Name itself is not trimmed.
            queryable = queryable.Where(f => EF.Functions.ILike(f.Id, $"{request.Name}%"));
        }

        // Counted before paging, so the total covers every match and not only the returned page.
        var total = await queryable.CountAsync(cancellationToken);

        var (page, pageCount) = request.As<IPageableRequest>()
            .GetNormalizedValues();

        // Ordering by Id keeps pages consistent between calls; page is zero-based, so page 2 with
        // size 5 skips 10 rows.
        var data = await queryable
            .OrderBy(x => x.Id)
            .Skip((int)(page * pageCount))
            .Take((int)pageCount)
            .ToListAsync(cancellationToken);

        return new PageableReadOnlyCollection<IdName<string>>(total, data.Select(x => new IdName<string>
        {
            Id = x.Id,
            Name = x.Id
        }));
    }
}
