/*
 * MediatR request for paged word suggestions by name prefix and language.
 */
using MediatR;

namespace Platform.Products.FacetClassifier.Words.GetSuggestionsFromBq;

public record Query(string LanguageId, string NameStartsWith, long Offset, long Limit) : IRequest<IReadOnlyCollection<string>>;
