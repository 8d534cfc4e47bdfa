using MediatR;

namespace Platform.Products.FacetClassifier.Features.DeleteAllNotLinked;

/// <seealso cref="CommandHandler"/>
public record Command : IRequest;
