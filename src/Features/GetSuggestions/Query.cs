/*
 * Request record for feature suggestions, handled by QueryHandler in this namespace, which uses
 * LanguageId as an exact filter and Name as an Id prefix.
 */
using Core.Contracts;
using MediatR;

namespace Platform.Products.FacetClassifier.Features.GetSuggestions;

/// <summary>
///     Query
/// </summary>
public record Query : IRequest<PageableReadOnlyCollection<IdName<string>>>, IPageableRequest
{
    public string? LanguageId { get; init; } = default;

    public string? Name { get; init; } = default;

    public uint Page { get; set; } = default;

    public uint PageCount { get; set; } = default;

    /// <summary>
    /// Paging bounds are visible only through IPageableRequest: 1 to 100 rows, 5 by default.
    /// </summary>
    uint IPageableRequest.MinPageCount => 1;

    uint IPageableRequest.MaxPageCount => 100;

    uint IPageableRequest.DefaultPageCount => 5;
}
