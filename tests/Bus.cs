using System.Text.Json;
using Microsoft.Extensions.Configuration;
using RabbitMQ.Client;

namespace Platform.Products.FacetClassifier.Tests;

/// <summary>A queue bound to the exchange a configuration section names: to read what is published there, or to publish to a consumer.</summary>
public sealed class Bus(IConnection connection, IChannel channel, string exchange, string queue) : IAsyncDisposable
{
	/// <summary>A temporary queue of the test's own, bound to the exchange at "<paramref name="section"/>:exchange".</summary>
	public static Task<Bus> Watch(App app, string section) => Bind(app, section, "");

	/// <summary>A temporary queue, or the named <paramref name="queue"/> declared as a consumer declares it, bound to the section's exchange.</summary>
	static async Task<Bus> Bind(App app, string section, string queue)
	{
		var bus = app.Config.GetSection("rabbitMq");
		var connection = await new ConnectionFactory
		{
			HostName = bus["hostName"] ?? "localhost",
			Port = bus.GetValue("port", 5672),
			VirtualHost = bus["virtualHost"] ?? "/",
			UserName = bus["userName"] ?? "guest",
			Password = bus["password"] ?? "guest",
		}.CreateConnectionAsync();
		var channel = await connection.CreateChannelAsync();
		var exchange = app.Config[section + ":exchange"];
		var durable = queue != "";
		await channel.ExchangeDeclareAsync(exchange, ExchangeType.Fanout, durable: true);
		queue = (await channel.QueueDeclareAsync(queue, durable, exclusive: !durable, autoDelete: !durable)).QueueName;
		await channel.QueueBindAsync(queue, exchange, string.Empty);
		return new Bus(connection, channel, exchange, queue);
	}

	/// <summary>
	/// Publishes <paramref name="body"/> as JSON to the consumer at <paramref name="section"/>; its queue is declared as the consumer
	/// declares it, so the message waits even if the consumer hasn't bound yet.
	/// </summary>
	public static async Task Publish(App app, string section, object body)
	{
		await using var bus = await Bind(app, section, app.Config[section + ":queue"]);
		await bus.Send(body);
	}

	ValueTask Send(object body) => channel.BasicPublishAsync(exchange, string.Empty, JsonSerializer.SerializeToUtf8Bytes(body, App.Json));

	/// <summary>The next message that matches (the others are dropped), waiting up to 20 seconds; null if none came.</summary>
	public async Task<JsonElement?> Next(Func<JsonElement, bool> match)
	{
		JsonElement? found = null;
		return await App.Eventually(async () =>
		{
			while (found is null && await channel.BasicGetAsync(queue, autoAck: true) is { } message)
				if (JsonDocument.Parse(message.Body).RootElement.Clone() is var json && match(json))
					found = json;
			return found;
		}, json => json is not null);
	}

	/// <summary>The next <paramref name="count"/> messages that match, each waited for as by <see cref="Next"/>.</summary>
	public async Task<List<JsonElement>> Take(Func<JsonElement, bool> match, int count = 1)
	{
		var found = new List<JsonElement>();
		while (found.Count < count && await Next(match) is { } json)
			found.Add(json);
		Assert.Equal(count, found.Count);
		return found;
	}

	/// <summary>The next <paramref name="count"/> messages of a class.</summary>
	public Task<List<JsonElement>> Take(Guid classId, int count) => Take(e => e.GetProperty("classId").GetGuid() == classId, count);

	public async ValueTask DisposeAsync()
	{
		await channel.DisposeAsync();
		await connection.DisposeAsync();
	}
}
