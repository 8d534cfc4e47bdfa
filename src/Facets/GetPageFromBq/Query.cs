/*
 * Requests one page of facets. Its filter fields match WhereQuery.GetQuery's parameters, plus a
 * table name, Offset/Limit paging and a sort field and direction.
 */
using Core.Contracts;
using MediatR;
using Platform.Products.FacetClassifier.Contracts.Facets;

namespace Platform.Products.FacetClassifier.Facets.GetPageFromBq;

public record Query(
    string TableName,
    string LanguageId,
    string LocalityId,
    string NameContains,
    Guid? BrandId,
    Guid? TagId,
    bool OnlyWithConflicts,
    IReadOnlyCollection<Guid>? FacetIds,
    long Offset,
    long Limit,
    SortType SortBy,
    SortDirectionType SortDirection)
    : IRequest<IReadOnlyCollection<Facet>>;
