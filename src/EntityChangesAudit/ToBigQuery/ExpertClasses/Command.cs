using MediatR;

namespace Platform.Products.FacetClassifier.EntityChangesAudit.ToBigQuery.ExpertClasses;

/// <summary>
/// A null ExpertlyAssignedId records that the facet's expert class was removed.
/// </summary>
public sealed record Command(Guid FacetId, Guid? ExpertlyAssignedId) : IRequest;
