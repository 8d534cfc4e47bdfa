/*
 * Walks a stored class through its loaded parents. One method yields the class and then each
 * ancestor, nearest first. The other projects that walk to parent ids, dropping the null that
 * comes from the topmost class.
 */
using Platform.Products.FacetClassifier.Storage.Classes;

namespace Platform.Products.FacetClassifier.Classes;

public static class StoredEntityExtensions
{
    public static IEnumerable<Class> EnumerateClassWithParents(this Class storedClass)
    {
        yield return storedClass;

        if (storedClass.Parent != null)
        {
            foreach (var x in EnumerateClassWithParents(storedClass.Parent))
            {
                yield return x;
            }
        }
    }

    public static IEnumerable<Guid> EnumerateParentIdsChain(this Class storedClass)
    {
        return EnumerateClassWithParents(storedClass)
            .Select(c => c.Parent?.Id)
            .Where(id => id.HasValue)
            .Select(id => id!.Value);
    }
}
