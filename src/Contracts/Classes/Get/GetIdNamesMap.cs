using Core.Contracts;

namespace Platform.Products.FacetClassifier.Contracts.Classes.Get.GetIdNamesMap;

/// <summary>
/// Names of the classes with the given ids, keyed by id.
/// </summary>
public record Query(IReadOnlyCollection<Guid> Ids) : IRequest<IReadOnlyDictionary<Guid, IdName>>;
