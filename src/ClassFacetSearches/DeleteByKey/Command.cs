/*
 * Requests deletion of the class facet search identified by class id and language id.
 */
using MediatR;
using Platform.Products.FacetClassifier.Contracts;

namespace Platform.Products.FacetClassifier.ClassFacetSearches.DeleteByKey;

public record Command(Guid ClassId, string LanguageId)
	: Contracts.ClassFacetSearches.Key(ClassId, LanguageId),
		IRequest;
