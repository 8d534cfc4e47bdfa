namespace Platform.Products.FacetClassifier.Contracts.Classes.Get.GetById;

/// <summary>
/// An unknown id is NotFoundException.
/// </summary>
public record Query(Guid Id) : IRequest<Class>;
