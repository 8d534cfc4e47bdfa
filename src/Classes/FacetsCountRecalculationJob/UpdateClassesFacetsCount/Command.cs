/*
 * Carries the per-class facet counts to write back to storage.
 */
using System.Collections.Generic;
using MediatR;

namespace Platform.Products.FacetClassifier.Classes.FacetsCountRecalculationJob.UpdateClassesFacetsCount;

public record Command(IEnumerable<Class> Classes) : IRequest<int>;
