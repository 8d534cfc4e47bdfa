// Stand-in for the maker's Core.Job library: runs a job's handler on an interval, in a new scope each time.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Core.Job;

public sealed class JobRunner<TJob>(IServiceScopeFactory scopes, TimeSpan interval, ILogger<JobRunner<TJob>> logger)
	: BackgroundService where TJob : IJob
{
	protected override async Task ExecuteAsync(CancellationToken stoppingToken)
	{
		using var timer = new PeriodicTimer(interval);

		while (await timer.WaitForNextTickAsync(stoppingToken))
		{
			try
			{
				await using var scope = scopes.CreateAsyncScope();
				await scope.ServiceProvider.GetRequiredService<IJobHandler<TJob>>().Handle(stoppingToken);
			}
			catch (Exception e) when (!stoppingToken.IsCancellationRequested)
			{
				// A failed run is logged; the next one comes on the next tick.
				logger.LogError(e, "Job {Job} failed", typeof(TJob).FullName);
			}
		}
	}
}

public static class JobServiceCollectionExtensions
{
	/// <summary>
	/// Registers the handler and a runner calling it every <c>interval</c> (a TimeSpan such as
	/// "01:00:00") read from <paramref name="section"/>.
	/// </summary>
	public static IServiceCollection AddJob<TJob, THandler>(this IServiceCollection services, Microsoft.Extensions.Configuration.IConfigurationSection section)
		where TJob : IJob
		where THandler : class, IJobHandler<TJob>
	{
		var interval = TimeSpan.Parse(section["interval"]);

		return services
			.AddScoped<IJobHandler<TJob>, THandler>()
			.AddHostedService(sp => new JobRunner<TJob>(
				sp.GetRequiredService<IServiceScopeFactory>(),
				interval,
				sp.GetRequiredService<ILogger<JobRunner<TJob>>>()));
	}
}
