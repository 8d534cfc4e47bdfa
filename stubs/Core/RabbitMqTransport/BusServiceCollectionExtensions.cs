// Stand-in for the maker's Core.RabbitMqTransport.MediatR library: wiring of bus publishers and consumers.
using MediatR;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;

namespace Core.RabbitMqTransport.MediatR;

public static class BusServiceCollectionExtensions
{
	/// <summary>Each published <typeparamref name="T"/> goes as JSON to the section's "exchange".</summary>
	public static IServiceCollection EmitEventToBus<T>(this IServiceCollection services, IConfigurationSection section)
		where T : INotification
	{
		var exchange = section["exchange"];
		services.TryAddSingleton<BusConnection>();

		return services.AddTransient<INotificationHandler<T>>(sp =>
			new BusEmitter<T>(sp.GetRequiredService<BusConnection>(), exchange));
	}

	/// <summary>Messages of the section's "queue", bound to its "exchange", are published as <typeparamref name="T"/>.</summary>
	public static IServiceCollection ConsumeEventFromBus<T>(this IServiceCollection services, IConfigurationSection section)
		where T : INotification
	{
		var exchange = section["exchange"];
		var queue = section["queue"];
		services.TryAddSingleton<BusConnection>();

		return services.AddHostedService(sp => new BusConsumer<T>(
			sp.GetRequiredService<BusConnection>(),
			sp.GetRequiredService<IServiceScopeFactory>(),
			sp.GetRequiredService<ILogger<BusConsumer<T>>>(),
			exchange,
			queue));
	}
}
