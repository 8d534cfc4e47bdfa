namespace Platform.Products.FacetClassifier.Contracts.FacetsMatching.Storage.GetClassIdsByFacetIds;

/// <summary>
/// One Response for every requested facet; ids with no stored class are null.
/// </summary>
public record Query(IReadOnlyCollection<Guid> FacetIds) : IRequest<IReadOnlyCollection<Response>>;

public record Response(Guid FacetId, Guid? ExpertlyAssignedClassId, Guid? AutomaticallyPredictedClassId);
