/*
 * Removes facet selections that are unbound and were not updated within a configured span. It
 * finds them in the database, then drops each one's warehouse tables and deletes its row while
 * holding that selection's lock.
 */
using Google.Cloud.BigQuery.V2;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using Platform.Products.FacetClassifier.Storage;

namespace Platform.Products.FacetClassifier.FacetSelections.Changes.DeleteStale;

public sealed class CommandHandler : AsyncRequestHandler<Command>
{
    // Every facet_selection_{id}_* table the Recreate*InBq commands build.
    private static readonly string[] TableSuffixes =
        ["facets", "excluded_features", "words", "features", "words_exact_features", "legacy_brands", "legacy_tags"];

    private readonly FacetClassifierDbContext _dbContext;
    private readonly BigQueryClient _client;
    private readonly BqOptions _bqOptions;
    private readonly IConfiguration _configuration;
    private readonly Locker _locker;

    public CommandHandler(FacetClassifierDbContext dbContext, BigQueryClient client, IOptions<BqOptions> bqOptions,
        IConfiguration configuration, Locker locker)
    {
        _dbContext = dbContext;
        _client = client;
        _bqOptions = bqOptions.Value;
        _configuration = configuration;
        _locker = locker;
    }

    protected override async Task Handle(Command request, CancellationToken cancellationToken)
    {
        // GetRequiredSection fails when facetSelections:staleAfter is absent, and the value is
        // read again on every run. For example, 2 hours at 12:00 UTC gives a 10:00 cutoff.
        var staleAfter = _configuration.GetRequiredSection("facetSelections:staleAfter").Get<TimeSpan>();
        var updatedBefore = DateTimeOffset.UtcNow - staleAfter;

        // UpdatedAt must be strictly before the cutoff, so in that example a selection updated at
        // exactly 10:00 is kept. Selections bound to a class are never picked.
        var staleSelections = await _dbContext.FacetSelections
            .AsQueryable()
            .Where(fs => fs.BoundClassId == null && fs.UpdatedAt < updatedBefore)
            .ToArrayAsync(cancellationToken);

        // Each selection goes under its own lock: its tables are dropped, then its row.
        foreach (var selection in staleSelections)
        {
            using var _ = await _locker.TryLock(selection.Id, cancellationToken);

            foreach (var suffix in TableSuffixes)
            {
                // "if exists" lets a selection be removed even when some or all of its tables were
                // never built.
                await _client.ExecuteQueryAsync(
                    $"drop table if exists {_bqOptions.DatasetName}.facet_selection_{selection.Id:N}_{suffix}",
                    Array.Empty<BigQueryParameter>(),
                    cancellationToken: cancellationToken);
            }

            _dbContext.FacetSelections.Remove(selection);
            // Saved per selection, so if a later selection fails, the earlier ones stay deleted.
            await _dbContext.SaveChangesAsync(cancellationToken);
        }
    }
}
