/*
 * A MediatR request for one facet search, addressed by its class and language key.
 */
using MediatR;
using Platform.Products.FacetClassifier.Contracts.ClassFacetSearches;

namespace Platform.Products.FacetClassifier.ClassFacetSearches.GetByKey;

public record Query(Guid ClassId, string LanguageId) : Key(ClassId, LanguageId), IRequest<FacetSearch>;
