/*
 * Removes the given number of characters from the end of a builder. Callers use it to trim
 * trailing separators such as " and ", " or " and ", ".
 */
using System.Text;
using Google.Cloud.BigQuery.V2;

namespace Platform.Products.FacetClassifier.FacetSelections.Changes.RecreateFacetsInBq;

internal static class StringBuilderExtensions
{
    public static StringBuilder RemoveLast(this StringBuilder builder, int count)
    {
        return builder.Remove(builder.Length - count, count);
    }
}
