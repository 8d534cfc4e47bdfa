/*
 * Identifies the cut to delete by its language and id.
 */
using MediatR;

namespace Platform.Products.FacetClassifier.Cuts.Delete;

public record Command(string LanguageId, string Id) : Key(LanguageId, Id), IRequest;
