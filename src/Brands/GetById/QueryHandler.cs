/*
 * Looks up one brand's name in the warehouse brand view and returns it paired with the requested
 * id, raising NotFoundException when the view has no matching row.
 */
using Core.Contracts;
using Core.Exceptions;
using Google.Cloud.BigQuery.V2;
using MediatR;
using Microsoft.Extensions.Options;

namespace Platform.Products.FacetClassifier.Brands.GetById;

public sealed class QueryHandler(BigQueryClient client, IOptions<BqOptions> bqOptions)
    : IRequestHandler<Query, IdName>
{
    public async Task<IdName> Handle(Query request, CancellationToken cancellationToken)
    {
        // The id is sent as a bound parameter in "N" form, 32 hex digits, while only the project
        // name is formatted into the query text.
        var results = await client.ExecuteQueryAsync(
            $"select brand_name from {bqOptions.Value.Project}.platforms_view.brand_view where brand_id = @id",
            [new BigQueryParameter("id", BigQueryDbType.String, request.Id.ToString("N"))],
            cancellationToken: cancellationToken);

        // Only the first returned row is read.
        var row = await results.GetRowsAsync().FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException();

        return new IdName { Id = request.Id, Name = (string)row["brand_name"] };
    }
}
