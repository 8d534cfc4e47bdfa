using MediatR;

namespace Platform.Products.FacetClassifier.FacetSelections.Changes.DeleteStale;

/// <summary>
/// Deletes the selections not bound to a class and not updated for longer than the configured
/// facetSelections:staleAfter, with their warehouse tables.
/// </summary>
public sealed record Command : IRequest;
