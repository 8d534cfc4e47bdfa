using MediatR;

namespace Platform.Products.FacetClassifier.Features.DeleteByKey;

/// <seealso cref="CommandHandler"/>
public record Command(string LanguageId, string Id) : Key(LanguageId, Id), IRequest;
