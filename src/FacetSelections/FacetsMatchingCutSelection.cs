/*
 * Declares the record shapes that describe a selection: its active and discarded features, an
 * optional parent id, and filters typed by the same feature type plus a second type.
 */
using System.Collections.Immutable;
using Platform.Products.FacetClassifier.Contracts;
using Platform.Products.FacetClassifier.Contracts.FacetsMatching;
using Platform.Products.FacetClassifier.Contracts.FacetsMatching.GetResultClassesForFacetsFullData;

namespace Platform.Products.FacetClassifier.FacetSelections;

public record SelectionFeatures<TFeature>(
    IReadOnlyCollection<TFeature> Active,
    IReadOnlyCollection<TFeature> Discarded);

/// <summary>
/// As a record, equality compares ParentId, Features and Filters through each value's own Equals,
/// so the collections count as equal by reference unless their types define otherwise.
/// </summary>
public record Selection<TFeaturesAndWords, TOther>
{
    public Guid? ParentId { get; init; }
    public SelectionFeatures<TFeaturesAndWords> Features { get; init; }
    public SelectionFilters<TFeaturesAndWords, TOther> Filters { get; init; }
}
