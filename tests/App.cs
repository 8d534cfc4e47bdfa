using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using Google.Cloud.BigQuery.V2;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;

namespace Platform.Products.FacetClassifier.Tests;

/// <summary>
/// The program as it starts (PostgreSQL and RabbitMQ from appsettings.json), shared by every test class, with the helpers the tests share.
/// </summary>
public sealed class App : WebApplicationFactory<Program>
{
	public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
	{
		Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
	};

	public IConfiguration Config => Services.GetRequiredService<IConfiguration>();

	/// <summary>The warehouse's dataset.</summary>
	public string Dataset => Config["bigQuery:datasetName"];

	/// <summary>POST /{name} with <paramref name="body"/> as JSON; the status and the answer's JSON.</summary>
	public async Task<(int Status, JsonElement Body)> Post(string name, object body)
	{
		using var response = await CreateClient().PostAsJsonAsync("/" + name, body, Json);
		var text = await response.Content.ReadAsStringAsync();
		return ((int)response.StatusCode, text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone());
	}

	public async Task<Guid> CreateClass(Guid? parentId = null, Guid? brandId = null, string localityId = "ru", string name = null)
	{
		var (status, body) = await Post("Classes.EntityChanges.Create.Command",
			new { localityId, changes = new { name = name ?? "class " + Guid.NewGuid().ToString("N"), parentId, brandId } });
		Assert.Equal(200, status);
		return body.GetGuid();
	}

	/// <summary>A class named <paramref name="name"/> and a unique suffix.</summary>
	public Task<Guid> NewClass(string name, Guid? parentId = null, Guid? brandId = null) =>
		CreateClass(parentId, brandId, name: $"{name} {Guid.NewGuid():N}");

	/// <summary>Runs <paramref name="sql"/> on the program's database with <paramref name="args"/> as $1, $2…; the rows.</summary>
	public async Task<List<object[]>> Sql(string sql, params object[] args)
	{
		await using var connection = new NpgsqlConnection(Config.GetConnectionString("FacetClassifier"));
		await connection.OpenAsync();
		await using var command = new NpgsqlCommand(sql, connection);
		foreach (var arg in args)
			command.Parameters.Add(new NpgsqlParameter { Value = arg });

		var rows = new List<object[]>();
		await using var reader = await command.ExecuteReaderAsync();
		while (await reader.ReadAsync())
		{
			var row = new object[reader.FieldCount];
			reader.GetValues(row);
			rows.Add(row);
		}

		return rows;
	}

	/// <summary>Runs <paramref name="sql"/> through the program's warehouse client; the rows.</summary>
	public async Task<List<BigQueryRow>> Warehouse(string sql) =>
		await (await Services.GetRequiredService<BigQueryClient>().ExecuteQueryAsync(sql, [])).GetRowsAsync().ToListAsync();

	/// <summary><paramref name="value"/> as a warehouse SQL literal (ids without dashes, arrays as text[]).</summary>
	public static string Lit(object value) => value switch
	{
		null => "null",
		Guid id => $"'{id:N}'",
		string text => $"'{text}'",
		string[] texts => $"array[{string.Join(", ", texts.Select(Lit))}]::text[]",
		Guid[] ids => Lit(ids.Select(id => id.ToString("N")).ToArray()),
		IFormattable number => number.ToString(null, CultureInfo.InvariantCulture),
		_ => throw new ArgumentException(value.ToString()),
	};

	/// <summary>Inserts a row into the warehouse's facets: <paramref name="columns"/> and a value for each.</summary>
	public Task InsertFacet(string columns, params object[] values) =>
		Warehouse($"insert into {Dataset}.facets ({columns}) values ({string.Join(", ", values.Select(Lit))})");

	/// <summary>What <paramref name="read"/> gives once <paramref name="done"/> holds for it, read again every 100 ms for up to 20 seconds.</summary>
	public static async Task<T> Eventually<T>(Func<Task<T>> read, Func<T, bool> done)
	{
		var until = DateTime.UtcNow.AddSeconds(20);
		var value = await read();
		while (!done(value) && DateTime.UtcNow < until)
		{
			await Task.Delay(100);
			value = await read();
		}
		return value;
	}
}

[CollectionDefinition(nameof(App))]
public sealed class AppCollection : ICollectionFixture<App>;
