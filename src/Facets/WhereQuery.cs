/*
 * Builds a BigQuery WHERE clause from optional facet filters. Each condition is appended with a
 * trailing " and ", and the last five characters are cut off at the end. An empty builder yields
 * an empty string, so no filter means no where clause.
 */
using System.Text;
using Platform.Products.Contracts;

namespace Platform.Products.FacetClassifier.Facets;

class WhereQuery
{
    public string GetQuery(
        string? languageId,
        string? localityId,
        string? nameContains,
        Guid? brandId,
        Guid? tagId,
        bool onlyWithConflicts,
        IReadOnlyCollection<Guid>? facetIds)
    {
        var builder = new StringBuilder();
        
        if (onlyWithConflicts)
        {
            builder
                .Append(
                    $"(expertly_predicted_first_id is not null and expertly_predicted_second_id is not null) and ");
        }

        if (!string.IsNullOrWhiteSpace(nameContains))
        {
            // Lowercases the escaped text and wraps it in % for a case-insensitive substring match
            // on name.
            builder.Append($"""(lower(name) like '%{nameContains.EscapeForBq().ToLowerInvariant()}%') and """);
        }

        if (brandId.HasValue)
        {
            // Guid.Empty selects facets with no brand. Any other id is compared as 32 hex digits
            // without hyphens (format N).
            if (brandId.Value != Guid.Empty)
            {
                builder
                    .Append($"""(legacy_brand_id = '{brandId.Value:N}') and """);
            }
            else
            {
                builder
                    .Append($"(legacy_brand_id is null) and ");
                
            }
        }

        if (tagId.HasValue)
        {
            if (tagId.Value != Guid.Empty)
            {
                builder
                    .Append("('")
                    .Append($"{tagId.Value:N}")
                    .Append("' in unnest(legacy_tag_ids)) and ");
            }
            else
            {
                // As with brands, Guid.Empty selects facets whose tag array is empty.
                builder.Append($"(array_length(legacy_tag_ids) = 0) and ");
            }
        }

        if (facetIds is not null && facetIds.Any())
        {
            builder.Append("(id in (");
            foreach (var id in facetIds)
            {
                builder
                    .Append('\'')
                    .Append(id.ToString("N"))
                    .Append('\'')
                    .Append(", ");
            }
            // Drops the trailing ", " after the last id; for ids a and b the result is "(id in
            // ('a', 'b')) and ".
            builder.Remove(builder.Length - 2, 2);
            builder
                .Append(")) and ");

        }
        
        // Whatever these append must also end in " and " for the final trim to work.
        builder.AddLanguageIdFilter(languageId);
        builder.AddLocalityIdFilter(localityId);

        var where = builder.ToString();
        // Example: with only brandId set to Guid.Empty, "(legacy_brand_id is null) and " becomes
        // "where (legacy_brand_id is null)".
        if (!string.IsNullOrEmpty(where))
        {
            where = "where " + where.Remove(where.Length - 5, 5);
        }

        return where;
    }
}
