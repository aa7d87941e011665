/*
 * Adds a HubRole to outlet hub registrations and makes sure each tenant and outlet has at most one
 * enabled Primary hub. The column is added in one command, then existing hubs are ranked, and then
 * a filtered unique index locks in the single-Primary rule.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations;

/// <summary>
/// The attributes tie this migration to PosDbContext for EF Core.
/// </summary>
[DbContext(typeof(PosDbContext))]
[Migration("20260811120000_AddOutletHubAuthorityRoles")]
public class AddOutletHubAuthorityRoles : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The 'Primary' default means every existing row starts as Primary until the ranking below
        // demotes the others.
        migrationBuilder.Sql("""
IF COL_LENGTH(N'dbo.OutletHubRegistrations', N'HubRole') IS NULL
    ALTER TABLE dbo.OutletHubRegistrations ADD HubRole nvarchar(24) NOT NULL
        CONSTRAINT DF_OutletHubRegistrations_HubRole DEFAULT N'Primary';
""");

        // This runs as its own command, so HubRole already exists when the batch is compiled. It
        // must finish before the unique index is created, or duplicate Primaries would make the
        // index creation fail. Enabled hubs are ranked by these keys in turn: hubs with
        // OperationalDataReady come first, then hubs with a LastSeenAtUtc, with the latest seen
        // first, then the lowest Id. For example, two ready hubs last seen at 10:00 and 09:00 give
        // Primary to the 10:00 one. Disabled rows are left as they are and fall outside the index
        // filter.
        migrationBuilder.Sql("""
;WITH ranked AS
(
    SELECT Id,
           ROW_NUMBER() OVER
           (
               PARTITION BY ClientTenantId, OutletId
               ORDER BY CASE WHEN OperationalDataReady=1 THEN 0 ELSE 1 END,
                        CASE WHEN LastSeenAtUtc IS NULL THEN 1 ELSE 0 END,
                        LastSeenAtUtc DESC, Id
           ) AS rn
    FROM dbo.OutletHubRegistrations
    WHERE IsEnabled=1
)
UPDATE registration
SET HubRole=CASE WHEN ranked.rn=1 THEN N'Primary' ELSE N'ReadReplica' END,
    UpdatedAtUtc=SYSUTCDATETIME()
FROM dbo.OutletHubRegistrations registration
INNER JOIN ranked ON ranked.Id=registration.Id;

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id=OBJECT_ID(N'dbo.OutletHubRegistrations') AND name=N'UX_OutletHubRegistrations_OnePrimary')
    CREATE UNIQUE INDEX UX_OutletHubRegistrations_OnePrimary
        ON dbo.OutletHubRegistrations(ClientTenantId, OutletId)
        WHERE IsEnabled=1 AND HubRole=N'Primary';
""");
    }

    /// <summary>
    /// The index is dropped before HubRole because it filters on that column. The default is
    /// dropped by the fixed name Up gave it.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql("""
IF EXISTS (SELECT 1 FROM sys.indexes WHERE object_id=OBJECT_ID(N'dbo.OutletHubRegistrations') AND name=N'UX_OutletHubRegistrations_OnePrimary')
    DROP INDEX UX_OutletHubRegistrations_OnePrimary ON dbo.OutletHubRegistrations;
IF COL_LENGTH(N'dbo.OutletHubRegistrations', N'HubRole') IS NOT NULL
BEGIN
    ALTER TABLE dbo.OutletHubRegistrations DROP CONSTRAINT DF_OutletHubRegistrations_HubRole;
    ALTER TABLE dbo.OutletHubRegistrations DROP COLUMN HubRole;
END;
""");
    }
}
