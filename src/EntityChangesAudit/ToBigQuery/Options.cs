/*
 * Settings naming the BigQuery dataset and one table per audited entity kind; the words handler
 * reads Dataset and WordsTable through IOptions.
 */
namespace Platform.Products.FacetClassifier.EntityChangesAudit.ToBigQuery;

public record Options
{
    public string Dataset { get; set; }
    public string CutsTable { get; set; }
    public string FeaturesTable { get; set; }
    public string WordsTable { get; set; }
    public string GtinsTable { get; set; }
    public string ExpertlyAssignedClassesTable { get; set; }
}
