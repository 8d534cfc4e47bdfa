// Stand-in for the maker's Core.RabbitMqTransport.MediatR library: a notification handler that puts the notification on the bus.
using System.Text.Json;
using MediatR;
using RabbitMQ.Client;

namespace Core.RabbitMqTransport.MediatR;

public sealed class BusEmitter<T>(BusConnection connection, string exchange) : INotificationHandler<T>
	where T : INotification
{
	public async Task Handle(T notification, CancellationToken cancellationToken)
	{
		await using var channel = await connection.CreateChannelAsync(exchange, cancellationToken);
		var body = JsonSerializer.SerializeToUtf8Bytes(notification, BusConnection.Json);
		var properties = new BasicProperties { ContentType = "application/json", Persistent = true };

		await channel.BasicPublishAsync(exchange, string.Empty, false, properties, body, cancellationToken);
	}
}
