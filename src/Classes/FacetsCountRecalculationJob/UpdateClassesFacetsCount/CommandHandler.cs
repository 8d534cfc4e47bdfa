/*
 * Writes facet counts back to the class table through Dapper on the database context's open
 * connection. The statement runs once for each class, and the handler returns the total number of
 * rows changed.
 */
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Platform.Products.FacetClassifier.Storage;

namespace Platform.Products.FacetClassifier.Classes.FacetsCountRecalculationJob.UpdateClassesFacetsCount;

public class CommandHandler(FacetClassifierDbContext dbContext) : IRequestHandler<Command, int>
{
    public async Task<int> Handle(Command request, CancellationToken cancellationToken)
    {
        var conn = await dbContext.Database.GetOpenConnectionAsync(cancellationToken);
        var classes = request.Classes.ToArray();

        // The facets_count != @FacetsCount condition skips rows that already hold the count. Only
        // changed classes get a new updated_at, and only they add to the returned total.
        return await conn.ExecuteAsync(
            """

            UPDATE class
            SET
                facets_count = @FacetsCount,
                updated_at = CURRENT_TIMESTAMP
            WHERE
                id = @ClassId and facets_count != @FacetsCount
            """,
            classes);
    }
}
