/*
 * Adds three columns to outlet hub registrations: a per-hub auto-sync switch and a pair of
 * timestamps for a requested sync and its acknowledgement. Both directions are guarded by
 * column-existence checks.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations;

/// <summary>
/// The attributes register this migration with PosDbContext's migration history.
/// </summary>
[DbContext(typeof(PosDbContext))]
[Migration("20260813100000_AddOutletHubSyncControls")]
public sealed class AddOutletHubSyncControls : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // AutoSyncEnabled defaults to 1, so hubs that already exist get auto-sync switched on. The
        // two timestamps start as NULL, which means no request is pending or acknowledged.
        migrationBuilder.Sql("""
IF COL_LENGTH(N'dbo.OutletHubRegistrations', N'AutoSyncEnabled') IS NULL
    ALTER TABLE dbo.OutletHubRegistrations ADD AutoSyncEnabled bit NOT NULL
        CONSTRAINT DF_OutletHubRegistrations_AutoSyncEnabled DEFAULT 1;
IF COL_LENGTH(N'dbo.OutletHubRegistrations', N'SyncRequestedAtUtc') IS NULL
    ALTER TABLE dbo.OutletHubRegistrations ADD SyncRequestedAtUtc datetime2 NULL;
IF COL_LENGTH(N'dbo.OutletHubRegistrations', N'SyncRequestAcknowledgedAtUtc') IS NULL
    ALTER TABLE dbo.OutletHubRegistrations ADD SyncRequestAcknowledgedAtUtc datetime2 NULL;
""");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The default on AutoSyncEnabled is found through sys.default_constraints rather than by
        // name. It is dropped before the column, because SQL Server rejects dropping a column that
        // still has a bound default. When nothing is found, the LEN check skips the EXEC.
        migrationBuilder.Sql("""
DECLARE @sql nvarchar(max)=N'';
SELECT @sql += N'ALTER TABLE dbo.OutletHubRegistrations DROP CONSTRAINT '+QUOTENAME(dc.name)+N';'
FROM sys.default_constraints dc
JOIN sys.columns c ON c.object_id=dc.parent_object_id AND c.column_id=dc.parent_column_id
WHERE dc.parent_object_id=OBJECT_ID(N'dbo.OutletHubRegistrations') AND c.name=N'AutoSyncEnabled';
IF LEN(@sql)>0 EXEC sys.sp_executesql @sql;
IF COL_LENGTH(N'dbo.OutletHubRegistrations', N'SyncRequestAcknowledgedAtUtc') IS NOT NULL ALTER TABLE dbo.OutletHubRegistrations DROP COLUMN SyncRequestAcknowledgedAtUtc;
IF COL_LENGTH(N'dbo.OutletHubRegistrations', N'SyncRequestedAtUtc') IS NOT NULL ALTER TABLE dbo.OutletHubRegistrations DROP COLUMN SyncRequestedAtUtc;
IF COL_LENGTH(N'dbo.OutletHubRegistrations', N'AutoSyncEnabled') IS NOT NULL ALTER TABLE dbo.OutletHubRegistrations DROP COLUMN AutoSyncEnabled;
""");
    }
}
