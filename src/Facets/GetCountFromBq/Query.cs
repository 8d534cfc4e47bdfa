/*
 * Carries a table name and filter criteria for a MediatR request that returns a row count as a
 * long.
 */
using MediatR;

namespace Platform.Products.FacetClassifier.Facets.GetCountFromBq;

public record Query(
    string TableName,
    string LanguageId,
    string LocalityId,
    string NameContains,
    Guid? BrandId,
    Guid? TagId,
    bool OnlyWithConflicts,
    IReadOnlyCollection<Guid> Ids) : IRequest<long>;
