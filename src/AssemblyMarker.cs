/*
 * Empty type passed to AutoMapper and MediatR registration to identify this assembly.
 */
namespace Platform.Products.FacetClassifier;

public sealed class AssemblyMarker
{
}
