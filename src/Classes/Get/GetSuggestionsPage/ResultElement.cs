/*
 * Maps a stored Class entity to a suggestion result with its id, name and optional parent.
 */
using Core.Contracts;
using Platform.Products.FacetClassifier.Storage.Classes;

namespace Platform.Products.FacetClassifier.Classes.Get.GetSuggestionsPage;

public record ResultElement(
    Guid Id,
    string Name,
    IdName? Parent)
{
    /// <summary>
    /// A null Parent stays null; otherwise only the parent's Id and Name go into a new IdName.
    /// </summary>
    internal static ResultElement FromStorageEntity(Class @class)
        => new(
            @class.Id,
            Name: @class.Name,
            Parent: @class.Parent == null
                ? null
                : new() { Id = @class.Parent.Id, Name = @class.Parent.Name });
}
