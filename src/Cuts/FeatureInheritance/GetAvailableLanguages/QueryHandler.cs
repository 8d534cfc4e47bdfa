/*
 * Lists each language id that appears in at least one cut-feature row, each once. The query is
 * read-only and untracked. A language whose cuts have no features is left out, and an empty table
 * gives an empty list.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Platform.Products.FacetClassifier.Storage;

namespace Platform.Products.FacetClassifier.Cuts.FeatureInheritance.GetAvailableLanguages;

public sealed class QueryHandler : IRequestHandler<Query, IReadOnlyCollection<string>>
{
    private readonly FacetClassifierDbContext _dbContext;

    public QueryHandler(FacetClassifierDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<IReadOnlyCollection<string>> Handle(Query request, CancellationToken cancellationToken)
    {
        return await _dbContext.CutFeatures
            .AsQueryable()
            .AsNoTracking()
            .Select(cf => cf.LanguageId)
            .Distinct()
            .ToListAsync(cancellationToken);
    }
}
