/*
 * Turns a stored facet selection into the response returned when a selection is fetched by id.
 * FromStorageEntity copies the identity, timestamps and parent id, and converts the status through
 * MapStatus. It rebuilds the stored filters and features as contract types. Display names for
 * brands, classes and facets come from three lookup maps that the caller fills beforehand. Nothing
 * is loaded here, so the result only reflects what those maps hold.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Core.Contracts;
using Platform.Products.FacetClassifier.Contracts;
using Platform.Products.FacetClassifier.Storage;
using Platform.Products.FacetClassifier.Storage.FacetSelections;
using Selection = Platform.Products.FacetClassifier.Contracts.Selection;
using SelectionFilters = Platform.Products.FacetClassifier.Contracts.SelectionFilters<Core.Contracts.IdName<string>, Core.Contracts.IdName>;
using SelectionFeatures = Platform.Products.FacetClassifier.Contracts.SelectionFeatures<Core.Contracts.IdName<string>>;

namespace Platform.Products.FacetClassifier.FacetSelections.Get.GetById;

/// <summary>
/// Adds storage metadata to the shared Selection contract; the four added properties are required,
/// so any object initializer must set each one.
/// </summary>
public record Result : Selection
{
    public required Guid Id { get; init; }
    public required DateTimeOffset CreatedAt { get; init; }
    public required DateTimeOffset UpdatedAt { get; init; }
    /// <summary>
    /// Holds the contract's own Status enum, not the storage one; MapStatus translates between the
    /// two.
    /// </summary>
    public required Status Status { get; init; }
    
    /// <summary>
    /// Each brand, class and facet id must be a key in its map, because the dictionary indexer
    /// throws KeyNotFoundException for a missing id rather than leaving a blank name. Optional
    /// filter lists go through ?., so a null stored list stays null instead of becoming an empty
    /// array, while the Active and Discarded features are read without it and must be non-null.
    /// Query terms and features have no separate name, so a term "red" becomes Id "red" and Name
    /// "red". The probability range is copied as a new Range with the same Min and Max, or left
    /// null when it is absent.
    /// </summary>
    internal static Result FromStorageEntity(
        Storage.FacetSelections.Selection source,
        IDictionary<Guid, string> classNamesMap,
        IDictionary<Guid, string> brandNamesMap,
        IDictionary<Guid, string> facetNamesMap
    ) =>
        new()
        {
            Id = source.Id,
            CreatedAt = source.CreatedAt,
            UpdatedAt = source.UpdatedAt,
            Status = MapStatus(source.Status),
            ParentId = source.ParentId,
            Filters = new SelectionFilters(
                FeaturesQuery: source.Definition.Filters.FeaturesQuery?.Select(fq =>
                    new QueryGroup<IdName<string>>(
                        fq.IsExcluded,
                        fq.Query.Select(fqq => new IdName<string> { Id = fqq, Name = fqq }).ToImmutableArray()
                    )
                ).ToImmutableArray(),
                CutsQuery: source.Definition.Filters.CutsQuery?.Select(fq =>
                    new QueryGroup<IdName<string>>(
                        fq.IsExcluded,
                        fq.Query.Select(fqq => new IdName<string> { Id = fqq, Name = fqq }).ToImmutableArray()
                    )
                ).ToImmutableArray(),
                WordsQuery: source.Definition.Filters.WordsQuery?.Select(fq =>
                    new QueryGroup<IdName<string>>(
                        fq.IsExcluded,
                        fq.Query.Select(fqq => new IdName<string> { Id = fqq, Name = fqq }).ToImmutableArray()
                    )
                ).ToImmutableArray(),
                Brands: source.Definition.Filters.BrandIds?.Select(bid =>
                    new IdName
                    {
                        Id = bid, Name = brandNamesMap[bid]
                    }).ToImmutableArray(),
                Classes: source.Definition.Filters.ClassIds?.Select(cid =>
                    new IdName
                    {
                        Id = cid, Name = classNamesMap[cid]
                    }).ToImmutableArray(),
                Facets: source.Definition.Filters.FacetIds?.Select(cid =>
                    new IdName
                    {
                        Id = cid, Name = facetNamesMap[cid]
                    }).ToImmutableArray(),
                FacetsClassificationStatus: source.Definition.Filters.FacetsClassificationStatus,
                FacetsMarkedUpByCutsPercentMoreThan: source.Definition.Filters.FacetsMarkedUpByCutsPercentMoreThan,
                FacetNamesContains: source.Definition.Filters.FacetNamesContains,
                ClassAutoclassificationProbabilitiesRange: source.Definition.Filters.ClassAutoclassificationProbabilitiesRange == null
                    ? null
                    : new Range (
                        source.Definition.Filters.ClassAutoclassificationProbabilitiesRange.Min,
                        source.Definition.Filters.ClassAutoclassificationProbabilitiesRange.Max
                    ),
                IncludeActiveFeatures: source.Definition.Filters.IncludeActiveFeatures,
                LocalityId: source.Definition.Filters.LocalityId,
                LanguageId: source.Definition.Filters.LanguageId
            ),
            Features = new SelectionFeatures(
                Active: source.Definition.Features.Active.Select(f => new IdName<string>
                {
                    Id = f,
                    Name = f
                }).ToImmutableArray(),
                Discarded: source.Definition.Features.Discarded.Select(f => new IdName<string>
                {
                    Id = f,
                    Name = f
                }).ToImmutableArray()
            )
        };

    /// <summary>
    /// Maps each storage status to the contract status of the same name. Any other value, such as
    /// an integer cast outside the four listed members, throws ArgumentOutOfRangeException naming
    /// the status argument.
    /// </summary>
    private static Status MapStatus(
        Storage.FacetSelections.Status status
    ) =>
        status switch
        {
            Storage.FacetSelections.Status.Unknown => Status.Unknown,
            Storage.FacetSelections.Status.Ready => Status.Ready,
            Storage.FacetSelections.Status.InProcess => Status.InProcess,
            Storage.FacetSelections.Status.BoundToClass => Status.BoundToClass,
            _ => throw new ArgumentOutOfRangeException(nameof(status), status, null)
        };
}
