namespace Platform.Products.FacetClassifier.Contracts.Facets.Update;

/// <summary>
/// Sets the expertly assigned class of the facet Id; other classes in Classes are not read.
/// </summary>
public record Command(Guid Id, Facet.ClassesInfo Classes) : IRequest;
