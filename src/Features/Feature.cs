/*
 * Feature extends Key with a name; when mapping from a storage entity, the entity's Id is also
 * used as the Name.
 */
namespace Platform.Products.FacetClassifier.Features;

public record Feature(string LanguageId, string Id, string Name)
	: Key(LanguageId, Id)
{
	internal static Feature FromStorageEntity(Storage.Features.Feature theEntity)
		=> new(theEntity.LanguageId, theEntity.Id, theEntity.Id);
}

public record Key(string LanguageId, string Id);
