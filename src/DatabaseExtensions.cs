/*
 * Hands out the EF Core context's underlying ADO.NET connection, calling OpenAsync first whenever
 * its state is anything but Open, so callers can run raw commands on it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using System.Data.Common;

namespace Platform.Products.FacetClassifier;

public static class DatabaseExtensions
{
	public static async Task<DbConnection> GetOpenConnectionAsync(this DatabaseFacade db, CancellationToken ct = default)
	{
		var connection = db.GetDbConnection();

		if (connection.State != System.Data.ConnectionState.Open)
			await connection.OpenAsync(ct);

		return connection;
	}
}
