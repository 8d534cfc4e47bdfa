using Core.Contracts;

namespace Platform.Products.FacetClassifier.Contracts;

/// <summary>
/// A facet selection as callers see it: features and words by id and name, brands, classes and
/// facets by id and name.
/// </summary>
public record Selection : FacetSelections.Selection<IdName<string>, IdName>
{
	/// <summary>
	/// Status of a facet selection.
	/// </summary>
	public enum Status
	{
		Unknown,
		Ready,
		InProcess,
		BoundToClass
	}

	/// <summary>
	/// Inclusive bounds; a null bound is open.
	/// </summary>
	public record Range(decimal? Min, decimal? Max);
}

/// <summary>
/// The contract name of <see cref="FacetSelections.SelectionFeatures{TFeature}"/>.
/// </summary>
public record SelectionFeatures<TFeature>(IReadOnlyCollection<TFeature> Active, IReadOnlyCollection<TFeature> Discarded)
	: FacetSelections.SelectionFeatures<TFeature>(Active, Discarded);

/// <summary>
/// What a facet selection takes from the facets. Null lists and values filter nothing.
/// </summary>
public record SelectionFilters<TFeaturesAndWords, TOther>(
	IReadOnlyCollection<QueryGroup<TFeaturesAndWords>> FeaturesQuery,
	IReadOnlyCollection<QueryGroup<TFeaturesAndWords>> CutsQuery,
	IReadOnlyCollection<QueryGroup<TFeaturesAndWords>> WordsQuery,
	IReadOnlyCollection<TOther> Brands,
	IReadOnlyCollection<TOther> Classes,
	IReadOnlyCollection<TOther> Facets,
	Storage.FacetSelections.Definition.FacetsClassificationStatus? FacetsClassificationStatus,
	uint? FacetsMarkedUpByCutsPercentMoreThan,
	string FacetNamesContains,
	Selection.Range ClassAutoclassificationProbabilitiesRange,
	bool? IncludeActiveFeatures,
	string LocalityId,
	string LanguageId);
