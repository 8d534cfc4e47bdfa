// Stand-in for the maker's Core.RabbitMqTransport.MediatR library: the one RabbitMQ connection, opened on first use.
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Configuration;
using RabbitMQ.Client;

namespace Core.RabbitMqTransport.MediatR;

/// <summary>
/// Settings under "rabbitMq": hostName, port, virtualHost, userName, password (RabbitMQ's defaults when
/// absent). Every exchange is a durable fanout.
/// </summary>
public sealed class BusConnection(IConfiguration configuration) : IAsyncDisposable
{
	internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
	{
		Converters = { new JsonStringEnumConverter() }
	};

	readonly SemaphoreSlim _gate = new(1, 1);
	IConnection _connection;

	public async Task<IChannel> CreateChannelAsync(string exchange, CancellationToken cancellationToken)
	{
		await _gate.WaitAsync(cancellationToken);
		try
		{
			if (_connection is not { IsOpen: true })
			{
				var section = configuration.GetSection("rabbitMq");
				var factory = new ConnectionFactory
				{
					HostName = section["hostName"] ?? "localhost",
					Port = section.GetValue("port", 5672),
					VirtualHost = section["virtualHost"] ?? "/",
					UserName = section["userName"] ?? "guest",
					Password = section["password"] ?? "guest",
				};
				_connection = await factory.CreateConnectionAsync(cancellationToken);
			}
		}
		finally
		{
			_gate.Release();
		}

		var channel = await _connection.CreateChannelAsync(cancellationToken: cancellationToken);
		await channel.ExchangeDeclareAsync(exchange, ExchangeType.Fanout, durable: true, cancellationToken: cancellationToken);
		return channel;
	}

	public async ValueTask DisposeAsync()
	{
		if (_connection is not null)
			await _connection.DisposeAsync();
	}
}
