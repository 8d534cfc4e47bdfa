/*
 * Filters holds the query groups, id lists, bounds and strings of a selection, and Features holds
 * two string lists. The whole tree is serialized as one jsonb value under the C# property names,
 * so renaming a property changes which stored JSON it reads.
 */
namespace Platform.Products.FacetClassifier.Storage.FacetSelections;

/// <summary>
/// Stored as jsonb in the selection's row and as the snapshot of a binding.
/// </summary>
public class Definition
{
	public FiltersDefinition Filters { get; set; }
	public FeaturesDefinition Features { get; set; }

	public class FiltersDefinition
	{
		public IReadOnlyCollection<QueryGroup> FeaturesQuery { get; set; }
		public IReadOnlyCollection<QueryGroup> CutsQuery { get; set; }
		public IReadOnlyCollection<QueryGroup> WordsQuery { get; set; }
		public IReadOnlyCollection<Guid> BrandIds { get; set; }
		public IReadOnlyCollection<Guid> ClassIds { get; set; }
		public IReadOnlyCollection<Guid> FacetIds { get; set; }
		public uint? FacetsMarkedUpByCutsPercentMoreThan { get; set; }
		public Definition.FacetsClassificationStatus? FacetsClassificationStatus { get; set; }
		public string FacetNamesContains { get; set; }
		public Range ClassAutoclassificationProbabilitiesRange { get; set; }
		public bool? IncludeActiveFeatures { get; set; }
		public string LanguageId { get; set; }
		public string LocalityId { get; set; }
	}

	public class FeaturesDefinition
	{
		public IReadOnlyCollection<string> Active { get; set; }
		public IReadOnlyCollection<string> Discarded { get; set; }
	}

	/// <summary>
	/// Inclusive bounds; a null bound is open.
	/// </summary>
	public class Range
	{
		public decimal? Min { get; set; }
		public decimal? Max { get; set; }
	}

	/// <summary>
	/// Serialized as its number under the db context's default JSON options, so reordering or
	/// inserting members changes the meaning of stored definitions.
	/// </summary>
	public enum FacetsClassificationStatus
	{
		None = 0,
		ExpertlyClassified,
		AutoclassifiedWithoutExpertValidation,
		ExpertlyVerifiedAutoClass
	}
}
