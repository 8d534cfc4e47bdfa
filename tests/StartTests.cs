/*
 * Checks the request pipeline's wiring. One test scans request types by reflection and resolves
 * their handlers from the service provider. The other posts a create command through the running
 * program and checks both the reply and the error codes.
 */
using MediatR;
using Microsoft.Extensions.DependencyInjection;

namespace Platform.Products.FacetClassifier.Tests;

[Collection(nameof(App))]
public sealed class StartTests(App app)
{
	[Fact]
	public void EveryRequestHasExactlyOneHandler()
	{
		using var scope = app.Services.CreateScope();
		// Concrete, closed types from this program's assembly and the BigQuery client assembly are
		// scanned; abstract types, interfaces and open generic definitions are skipped.
		var requestTypes = new[] { typeof(AssemblyMarker).Assembly, typeof(Google.Cloud.BigQuery.V2.BigQueryClient).Assembly }
			.SelectMany(assembly => assembly.GetTypes())
			.Where(type => type is { IsAbstract: false, IsGenericTypeDefinition: false, IsInterface: false });

		var missing = new List<string>();
		// A type that implements IRequest<T> for several T is checked once for each response type.
		foreach (var requestType in requestTypes)
		foreach (var response in requestType.GetInterfaces()
			         .Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IRequest<>))
			         .Select(i => i.GetGenericArguments()[0]))
		{
			var handlerType = typeof(IRequestHandler<,>).MakeGenericType(requestType, response);
			// Both zero and several registrations fail; offenders are collected so that a single
			// run lists each one with its count.
			var count = scope.ServiceProvider.GetServices(handlerType).Count();
			if (count != 1)
				missing.Add($"{requestType.FullName}: {count}");
		}

		Assert.Empty(missing);
	}

	[Fact]
	public async Task ARequestRunsThroughTheProgram()
	{
		var name = "red " + Guid.NewGuid().ToString("N");

		// The id is the name trimmed and lower-cased: " RED x " becomes "red x".
		var (status, body) = await app.Post("Features.Create.Command", new { languageId = "en", name = $" {name.ToUpperInvariant()} " });
		Assert.Equal(200, status);
		Assert.Equal(name, body.GetProperty("id").GetString());

		(status, body) = await app.Post("Features.Create.Command", new { languageId = "en", name });
		// Creating the same name again is refused with the error code duplicate.
		Assert.Equal(400, status);
		Assert.Equal("duplicate", body[0].GetString());

		(status, body) = await app.Post("Features.Create.Command", new { languageId = "en", name = "" });
		Assert.Equal(400, status);
		// An empty name reports missing, which may come along with other error codes.
		Assert.Contains("missing", body.EnumerateArray().Select(e => e.GetString()));
	}
}
