/*
 * Describes one facet's dynamic markup: its id and name, the percent marked up by cuts, its class
 * assignments, its positioned cuts and its features.
 */
using static Platform.Products.FacetClassifier.Contracts.Facets.Facet;

namespace Platform.Products.FacetClassifier.Facets.GetDynamicMarkup;

public record ResultElement(
    Guid Id,
    string Name,
    uint MarkedUpByCutsPercent,
    ClassesInfo Classes,
    IReadOnlyCollection<Contracts.Facets.CutWithPosition> Cuts,
    IReadOnlyCollection<string> Features);
