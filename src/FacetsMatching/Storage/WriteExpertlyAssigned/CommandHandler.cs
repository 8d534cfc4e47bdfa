/*
 * Records expert class assignments. Each facet and class pair in the command becomes an expert
 * class stamped with the current UTC time. The batch is written to storage, and the same
 * collection is returned.
 */
using System.Collections.Immutable;
using MediatR;
using Platform.Products.FacetClassifier.Storage.Cassandra.ClassInfos;

namespace Platform.Products.FacetClassifier.FacetsMatching.Storage.WriteExpertlyAssigned;

public sealed class CommandHandler : IRequestHandler<Command, IReadOnlyCollection<ExpertClass>>
{
	private readonly IStorage _storage;

	public CommandHandler(IStorage storage)
	{
		_storage = storage;
	}

	public async Task<IReadOnlyCollection<ExpertClass>> Handle(Command request, CancellationToken cancellationToken)
	{
		// Materializing fixes each timestamp once, so the records written and the records returned
		// carry the same times.
		var expertClasses = request
			.FacetClassInfos
			.Select(fci =>
				new ExpertClass(
					fci.FacetId,
					fci.ClassId,
					DateTimeOffset.UtcNow))
			.ToImmutableArray();
		await _storage.WriteExpertClasses(expertClasses);

		return expertClasses;
	}
}
