/*
 * Gives outlets with no ClientTenantId to the only client tenant when ClientTenants holds exactly
 * one row, and stamps UpdatedAt on each changed outlet.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PosDbContext))]
    [Migration("20260506123000_BackfillNullOutletTenantIdsForSingleClient")]
    public class BackfillNullOutletTenantIdsForSingleClient : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Unlike the masters backfill, this count includes inactive tenants, so one active
            // tenant plus one inactive tenant skips the update. TOP (1) with ORDER BY Id reads the
            // single row's id.
            migrationBuilder.Sql(@"IF (SELECT COUNT(1) FROM dbo.ClientTenants) = 1
BEGIN
    DECLARE @OnlyClientId int;
    SELECT TOP (1) @OnlyClientId = Id FROM dbo.ClientTenants ORDER BY Id;

    UPDATE dbo.Outlets
    SET ClientTenantId = @OnlyClientId,
        UpdatedAt = SYSUTCDATETIME()
    WHERE ClientTenantId IS NULL;
END");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Intentional no-op to avoid removing explicit tenant assignment.
        }
    }
}
