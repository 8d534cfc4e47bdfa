/*
 * Starts the web service. It registers the database, BigQuery, locking, the recalculation job and
 * the MediatR handlers, makes sure the database and warehouse structures exist, then exposes every
 * request type through one JSON POST endpoint that turns known exceptions into status codes.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Core.Exceptions;
using Core.Job;
using Core.Locking;
using Core.Locking.Abstractions;
using FluentValidation;
using Google.Cloud.BigQuery.V2;
using Microsoft.EntityFrameworkCore;
using Platform.Products.FacetClassifier;
using Platform.Products.FacetClassifier.Classes.FacetsCountRecalculationJob;
using Platform.Products.FacetClassifier.Storage;

var builder = WebApplication.CreateBuilder(args);
var configuration = builder.Configuration;
var connectionString = configuration.GetConnectionString("FacetClassifier");

// The string-enum converter added here is the one the endpoint later reads from the HTTP JSON
// options, so enums travel by name both in and out.
builder.Services
	.AddFacetClassifierServices(configuration)
	.AddDbContext<FacetClassifierDbContext>(options => options.UseNpgsql(connectionString))
	.Configure<BqOptions>(configuration.GetSection("bigQuery"))
	.Configure<Platform.Products.FacetClassifier.EntityChangesAudit.ToBigQuery.Options>(configuration.GetSection("entityChangesAudit"))
	.AddSingleton(new BigQueryClient(connectionString))
	.AddSingleton<ILockManager, InMemoryLockManager>()
	.AddJob<Job, JobHandler>(configuration.GetSection("facetsCountRecalculationJob"))
	.ConfigureHttpJsonOptions(options => options.SerializerOptions.Converters.Add(new JsonStringEnumConverter()));
// Handlers are found by scanning the assembly that holds BigQueryClient, one of the assemblies the
// endpoint searches for request types. The removal below throws unless exactly one BusEmitter
// registration exists.
builder.Services.AddMediatR(typeof(BigQueryClient));
// The bus emitter is added per event with its exchange (EmitEventToBus); the scan also adds it as a handler of every notification.
builder.Services.Remove(builder.Services.Single(service => service.ImplementationType == typeof(Core.RabbitMqTransport.MediatR.BusEmitter<>)));

var app = builder.Build();

// The app's tables first: EnsureCreated does nothing once any table exists, and the warehouse views read them.
using (var scope = app.Services.CreateScope())
	await scope.ServiceProvider.GetRequiredService<FacetClassifierDbContext>().Database.EnsureCreatedAsync();
await app.Services.GetRequiredService<BigQueryClient>().ApplyWarehouseDdlAsync(
	configuration["bigQuery:datasetName"], configuration["entityChangesAudit:dataset"]);

// POST /{name}: name is a request type's full name less "Platform.Products.FacetClassifier.".
app.MapPost("/{name}", async (string name, HttpRequest http, IMediator mediator) =>
{
	var prefix = typeof(AssemblyMarker).Namespace + ".";
	// Example: "Brands.GetById.Query" resolves to that Query type. The app's own assembly is tried
	// first, and only types implementing MediatR's IBaseRequest count, so notifications and other
	// types get 404.
	var type = new[] { typeof(AssemblyMarker).Assembly, typeof(BigQueryClient).Assembly }
		.Select(assembly => assembly.GetType(prefix + name))
		.FirstOrDefault(t => t is not null && t.GetInterfaces().Any(i => i == typeof(IBaseRequest)));
	if (type is null)
		return Results.NotFound(new[] { $"unknown request {name}" });

	var jsonOptions = http.HttpContext.RequestServices
		.GetRequiredService<Microsoft.Extensions.Options.IOptions<Microsoft.AspNetCore.Http.Json.JsonOptions>>().Value.SerializerOptions;
	// Only the exceptions caught below become 400, 404 or 409 responses; any other exception
	// leaves the endpoint unhandled.
	try
	{
		// Reading the body and handling the request both use the configured JSON options and the
		// request's abort token.
		var request = await JsonSerializer.DeserializeAsync(http.Body, type, jsonOptions, http.HttpContext.RequestAborted);
		var result = await mediator.Send(request!, http.HttpContext.RequestAborted);
		return Results.Json(result, jsonOptions);
	}
	catch (JsonException e)
	{
		return Results.BadRequest(new[] { e.Message });
	}
	catch (ValidationException e)
	{
		// Each validation failure adds its own message to the 400 body.
		return Results.BadRequest(e.Errors.Select(error => error.ErrorMessage));
	}
	catch (NotValidException e)
	{
		return Results.BadRequest(new[] { e.Message });
	}
	catch (NotFoundException e)
	{
		return Results.NotFound(new[] { e.Message });
	}
	catch (LockNotAcquiredException e)
	{
		return Results.Conflict(new[] { e.Message });
	}
});

app.Run();

public partial class Program;
