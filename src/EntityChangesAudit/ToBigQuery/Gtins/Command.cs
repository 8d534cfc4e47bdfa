/*
 * Request carrying an optional class id, a language id and the changed GTIN values to audit.
 */
using Google.Cloud.BigQuery.V2;
using Khaos.Avalanche;
using Khaos.Avalanche.BigQuery;
using MediatR;
using Microsoft.Extensions.Options;

namespace Platform.Products.FacetClassifier.EntityChangesAudit.ToBigQuery.Gtins;

public record Command(
    Guid? ClassId,
    string LanguageId,
    IReadOnlyCollection<ChangedValue> Gtins) : IRequest
{
}
