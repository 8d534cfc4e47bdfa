using MediatR;

namespace Platform.Products.FacetClassifier.Features.GetByKey;

/// <summary>
///     Сущность класса продуктов для API
/// </summary>
/// <seealso cref="Feature" />
/// <seealso cref="Key" />
/// <seealso cref="QueryHandler" />
/// <param name="LanguageId"><see cref="Key.LanguageId" /></param>
/// <param name="Id"><see cref="Key.Id" /></param>
public record Query(string LanguageId, string Id) : Key(LanguageId, Id), IRequest<Feature>;
