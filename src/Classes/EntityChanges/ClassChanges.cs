/*
 * Carries a class's name, parent and brand, and builds a new storage class from them with empty
 * feature and cut lists.
 */
using System;

namespace Platform.Products.FacetClassifier.Classes.EntityChanges;

public record ClassChanges(string Name, Guid? ParentId, Guid? BrandId)
{
    internal virtual Storage.Classes.Class ToStorageEntity()
    {
        return new Storage.Classes.Class
        {
            Name = Name,
            ParentId = ParentId,
            BrandId = BrandId,
            Features = [],
            Cuts = []
        };
    }
}
