using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace AlveTro.Data
{
    public class DesignTimeAlveTroDbContextFactory
        : IDesignTimeDbContextFactory<AlveTroDbContext>
    {
        /// <summary>
        /// Used by EF Core tooling at design time; args are ignored and the connection string is
        /// fixed to the local default SQL Server instance.
        /// </summary>
        public AlveTroDbContext CreateDbContext(string[] args)
        {
            var optionsBuilder = new DbContextOptionsBuilder<AlveTroDbContext>();

            optionsBuilder.UseSqlServer(
                "Server=.;Database=AlveTro;Trusted_Connection=true;TrustServerCertificate=true;");

            // Supplies the entity allow-list so migrations see the same model the runtime filter
            // produces.
            var schemaConfig = new DesignTimeSchemaConfig();

            return new AlveTroDbContext(optionsBuilder.Options, schemaConfig);
        }
    }
}
