using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Platform.Products.FacetClassifier.Storage.Cassandra.ClassInfos;

namespace Platform.Products.FacetClassifier.Storage.Cassandra;

public static class StorageServiceCollectionExtensions
{
	/// <summary>
	/// One store for the whole process; the in-memory tables behind it need no configuration.
	/// </summary>
	public static IServiceCollection AddCassandraStorage(this IServiceCollection services, IConfiguration configuration) =>
		services.AddSingleton<IStorage, ClassInfosStorage>();
}
