/*
 * Creates a new SQL Server-backed AlveTroDbContext on each Create call. The connection string is
 * read from the provider at that moment, so a changed active connection string applies to contexts
 * created afterwards. Every context gets the same schema config.
 */
using AlveTro.Data;
using Microsoft.EntityFrameworkCore;

namespace AlveTro.Common.Services
{
	public class AlveTroDbContextFactory
	{
		private readonly IConnectionStringProvider _connectionStringProvider;
		private readonly ISchemaConfig _schemaConfig;

		public AlveTroDbContextFactory(
			IConnectionStringProvider connectionStringProvider, ISchemaConfig schemaConfig)
		{
			_connectionStringProvider = connectionStringProvider;
			_schemaConfig = schemaConfig;
		}

		public AlveTroDbContext Create()
		{
			// Passing null as the second argument supplies no extra SQL Server options callback.
			var options = new DbContextOptionsBuilder<AlveTroDbContext>()
				.UseSqlServer(_connectionStringProvider.ActiveConnectionString, null)
				.Options;
			return new AlveTroDbContext(options, _schemaConfig);
		}
	}
}
