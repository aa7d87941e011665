/*
 * Checks whether a named column exists on dbo.ClientTenants by running a raw SQL query on the
 * context's own connection, enlisted in any current transaction.
 */
using Microsoft.EntityFrameworkCore;
using POS.Application.Interfaces.Repositories;
using System.Threading;
using System.Threading.Tasks;

namespace POS.Infrastructure.Repositories
{
    public partial class OwnerAdminRepository : IOwnerAdminRepository
    {
        private async Task<bool> TableColumnExistsAsync(string columnName, CancellationToken cancellationToken)
        {
            await using var command = context.Database.GetDbConnection().CreateCommand();
            AttachCurrentTransaction(command);
            // COL_LENGTH returns NULL when the table or the column is missing, so the CASE turns
            // that into a bit 0 or 1.
            command.CommandText = @"SELECT CASE WHEN COL_LENGTH('dbo.ClientTenants', @ColumnName) IS NULL THEN CAST(0 AS bit) ELSE CAST(1 AS bit) END;";
            Add(command, "@ColumnName", columnName);
            await EnsureOpenAsync(cancellationToken);
            var scalar = await command.ExecuteScalarAsync(cancellationToken);
            // A bit result arrives as bool; null, DBNull or any other type counts as missing.
            return scalar is bool b && b;
        }
    }
}
