/*
 * Settings for BigQuery access; the word query handlers splice DatasetName into their table names.
 */
namespace Platform.Products.FacetClassifier;

public record BqOptions
{
    public string Project { get; init; } = null;
    public string DatasetName { get; init; } = null;
}
