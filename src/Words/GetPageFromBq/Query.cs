/*
 * MediatR request for a filtered, sorted page of a facet selection's words from BigQuery.
 */
using Core.Contracts;
using MediatR;

namespace Platform.Products.FacetClassifier.Words.GetPageFromBq;

public record Query(Guid FacetSelectionId, string NameContains, SortType SortBy, SortDirectionType SortDirection, long Offset, long Limit) : IRequest<IReadOnlyCollection<ResultElement>>;
