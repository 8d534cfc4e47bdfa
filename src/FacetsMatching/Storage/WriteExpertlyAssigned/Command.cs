/*
 * MediatR request that carries a set of facet-to-class pairings, where a missing class id is
 * allowed, and expects the resulting expert class records in reply.
 */
using Platform.Products.FacetClassifier.Storage.Cassandra.ClassInfos;

namespace Platform.Products.FacetClassifier.FacetsMatching.Storage.WriteExpertlyAssigned;

/// <seealso cref="CommandHandler"/>
public record Command
    (
        IReadOnlyCollection<Command.FacetClassInfo> FacetClassInfos
    )
    : MediatR.IRequest<IReadOnlyCollection<ExpertClass>>
{
    public sealed record FacetClassInfo
        (
            Guid FacetId,
            Guid? ClassId
        );
}
