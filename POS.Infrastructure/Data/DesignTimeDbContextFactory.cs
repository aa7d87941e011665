/*
 * Builds a SQL Server PosDbContext for EF Core design-time tools. The connection string comes from
 * an environment variable, or from a fixed development server when that variable is unset.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.EntityFrameworkCore.Diagnostics;
using System;

namespace POS.Infrastructure.Data
{
    public class DesignTimeDbContextFactory : IDesignTimeDbContextFactory<PosDbContext>
    {
        public PosDbContext CreateDbContext(string[] args)
        {
            // The double underscore is the environment-variable spelling of the
            // ConnectionStrings:DefaultConnection configuration key.
            var connectionString = Environment.GetEnvironmentVariable("ConnectionStrings__DefaultConnection");

            // Empty or whitespace-only values count as unset.
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                connectionString =
                    "Server=dev-sql.example;Database=POSSYSTEM_DEV;Trusted_Connection=True;" +
                    "TrustServerCertificate=True;MultipleActiveResultSets=true";
            }

            var optionsBuilder = new DbContextOptionsBuilder<PosDbContext>();

            // Ignoring PendingModelChangesWarning stops a mismatch between the model and its
            // latest migration from blocking design-time commands.
            optionsBuilder
                .UseSqlServer(connectionString)
                .ConfigureWarnings(warnings => warnings.Ignore(
                    RelationalEventId.PendingModelChangesWarning));

            return new PosDbContext(optionsBuilder.Options);
        }
    }
}
