/*
 * Requests a stream of per-class facet counts and carries no parameters.
 */
using System.Collections.Generic;
using MediatR;

namespace Platform.Products.FacetClassifier.Classes.FacetsCountRecalculationJob.GetClassesFacetsCount;

public class Query : IRequest<IAsyncEnumerable<Class>>
{
}
