using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;

namespace Platform.Products.FacetClassifier.Tests;

/// <summary>
/// The program as it starts (PostgreSQL and RabbitMQ from appsettings.json), shared by every test class.
/// </summary>
public sealed class App : WebApplicationFactory<Program>
{
	public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
	{
		Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
	};

	/// <summary>POST /{name} with <paramref name="body"/> as JSON; the status and the answer's JSON.</summary>
	public async Task<(int Status, JsonElement Body)> Post(string name, object body)
	{
		using var response = await CreateClient().PostAsJsonAsync("/" + name, body, Json);
		var text = await response.Content.ReadAsStringAsync();
		return ((int)response.StatusCode, text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone());
	}
}

[CollectionDefinition(nameof(App))]
public sealed class AppCollection : ICollectionFixture<App>;
