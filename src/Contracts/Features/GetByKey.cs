// The request is Features.GetByKey.Query, next to its handler; the handler imports this namespace.
namespace Platform.Products.FacetClassifier.Contracts.Features.GetByKey
{
}
