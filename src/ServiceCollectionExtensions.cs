/*
 * Registers the facet classifier in dependency injection: AutoMapper and MediatR scan this
 * assembly, three lockers become singletons, Cassandra storage is added, and event types are bound
 * to the message bus. Each emitted or consumed event reads its own configuration section, named by
 * a root key plus a publisher or consumer subsection.
 */
using Core.RabbitMqTransport.MediatR;
using MediatR;
using Microsoft.Extensions.DependencyInjection;
using Platform.Products.FacetClassifier.Storage.Cassandra;
using CutCreatedOrUpdatedEvent = Platform.Products.FacetClassifier.Cuts.CreatedOrUpdatedEvent;
using CutDeletedEvent = Platform.Products.FacetClassifier.Cuts.DeletedEvent;

namespace Platform.Products.FacetClassifier;

public static class ServiceCollectionExtensions
{
	public static IServiceCollection AddFacetClassifierServices(this IServiceCollection services, Microsoft.Extensions.Configuration.IConfiguration configuration)
	{
		// As singletons, each locker instance is shared by every consumer that resolves it.
		services
			.AddAutoMapper(typeof(AssemblyMarker))
			.AddMediatR(typeof(AssemblyMarker))
			.AddSingleton<FacetSelections.Changes.Locker>()
			.AddSingleton<Classes.Locker>()
			.AddSingleton<RecalculationSnapshotLocker>();

		services.AddCassandraStorage(configuration);

		// Facet selection and class binding changes share one config root for publishing and
		// consuming, but the consumed types are separate recalculation events; stale facet
		// selection cleanup is consumed only.
		services
			.EmitEventToBus<FacetSelections.Changes.ChangedEvent>(configuration.GetSection("facetSelectionChangedEvent:publisher"))
			.ConsumeEventFromBus<FacetSelections.Changes.Recalculation.Event>(configuration.GetSection("facetSelectionChangedEvent:consumer"))
			.EmitEventToBus<Classes.FacetSelectionBinding.ChangedEvent>(configuration.GetSection("classSelectionsChangedEvent:publisher"))
			.ConsumeEventFromBus<Classes.FacetSelectionBinding.FeaturesRecalculation.SelectionsChanged.Event>(configuration.GetSection("classSelectionsChangedEvent:consumer"))
			.ConsumeEventFromBus<FacetSelections.Changes.ShouldDeleteStale.Event>(configuration.GetSection("shouldDeleteStaleFacetSelectionsEvent:consumer"));

		// Cut and class facet search lifecycle events are published only, not consumed, by this
		// method.
		services
			.EmitEventToBus<CutCreatedOrUpdatedEvent>(configuration.GetSection("cutCreatedOrUpdatedEvent:publisher"))
			.EmitEventToBus<CutDeletedEvent>(configuration.GetSection("cutDeletedEvent:publisher"))
			.EmitEventToBus<ClassFacetSearches.CreatedOrUpdatedEvent>(configuration.GetSection("classFacetSearchCreatedOrUpdatedEvent:publisher"))
			.EmitEventToBus<ClassFacetSearches.DeletedEvent>(configuration.GetSection("classFacetSearchDeletedEvent:publisher"));

		// Cut feature inheritance updates are consumed only.
		services
			.ConsumeEventFromBus<Cuts.FeatureInheritance.ShouldUpdateInheritedFeatures.Event>(configuration.GetSection("shouldUpdateInheritedFeaturesForCuts:consumer"));

		// Returns the same collection so registration calls can be chained.
		return services;
	}
}
