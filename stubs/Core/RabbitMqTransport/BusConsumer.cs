// Stand-in for the maker's Core.RabbitMqTransport.MediatR library: reads a queue and publishes each message through MediatR.
using System.Text.Json;
using MediatR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;

namespace Core.RabbitMqTransport.MediatR;

/// <summary>
/// Declares the durable queue, binds it to the exchange, and publishes each message as
/// <typeparamref name="T"/> in a new scope. A failed message is retried once, then dropped.
/// </summary>
public sealed class BusConsumer<T>(
	BusConnection connection,
	IServiceScopeFactory scopes,
	ILogger<BusConsumer<T>> logger,
	string exchange,
	string queue) : BackgroundService
	where T : INotification
{
	protected override async Task ExecuteAsync(CancellationToken stoppingToken)
	{
		await using var channel = await connection.CreateChannelAsync(exchange, stoppingToken);
		await channel.QueueDeclareAsync(queue, durable: true, exclusive: false, autoDelete: false, cancellationToken: stoppingToken);
		await channel.QueueBindAsync(queue, exchange, string.Empty, cancellationToken: stoppingToken);

		var consumer = new AsyncEventingBasicConsumer(channel);
		consumer.ReceivedAsync += async (_, message) =>
		{
			try
			{
				var notification = JsonSerializer.Deserialize<T>(message.Body.Span, BusConnection.Json);
				await using var scope = scopes.CreateAsyncScope();
				await scope.ServiceProvider.GetRequiredService<IMediator>().Publish(notification, stoppingToken);
				await channel.BasicAckAsync(message.DeliveryTag, false);
			}
			catch (Exception e)
			{
				logger.LogError(e, "Message from {Queue} failed", queue);
				await channel.BasicNackAsync(message.DeliveryTag, false, requeue: !message.Redelivered);
			}
		};

		await channel.BasicConsumeAsync(queue, false, consumer, stoppingToken);
		await Task.Delay(Timeout.Infinite, stoppingToken);
	}
}
