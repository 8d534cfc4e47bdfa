/*
 * Carries the class id, language id and definition for a new class facet search, serves as that
 * search's key, and maps itself to a new storage entity.
 */
using MediatR;
using Platform.Products.FacetClassifier.Contracts;

namespace Platform.Products.FacetClassifier.ClassFacetSearches.Create;

public partial record Command(Guid ClassId, string LanguageId, Definition Definition)
	: Contracts.ClassFacetSearches.Key(ClassId, LanguageId),
		IRequest<Contracts.ClassFacetSearches.Key>
{
	internal Storage.ClassFacetSearches.FacetSearch ToStorageEntity()
	{
		return new()
		{
			ClassId = ClassId,
			LanguageId = LanguageId,
			CreatedAt = DateTimeOffset.UtcNow,
			UpdatedAt = DateTimeOffset.UtcNow,
			Definition = Definition.ToStorageEntity(),
		};
	}
}
