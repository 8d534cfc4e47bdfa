/*
 * MediatR request for markup results on a set of facets that share one locality and language.
 */
using MediatR;
using Platform.Products.FacetClassifier.Contracts;

namespace Platform.Products.FacetClassifier.Facets.GetDynamicMarkup;

public record Query(string LocalityId, string LanguageId, IReadOnlyCollection<IdNameGtin> Facets)
    : IRequest<IReadOnlyCollection<ResultElement>>;
