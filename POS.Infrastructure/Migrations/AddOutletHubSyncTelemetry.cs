/*
 * Adds sync telemetry columns to OutletHubRegistrations and removes them again on rollback. Up
 * adds three nullable timestamps, which existing rows receive as NULL, and five NOT NULL progress
 * columns with named defaults. Down drops the default constraints of those five columns first and
 * then the columns themselves, because SQL Server will not drop a column while a default is bound
 * to it. Every step has a guard, so Up and Down each tolerate a schema in which some columns
 * already exist or are already gone.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;
#nullable disable
namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260813113000_AddOutletHubSyncTelemetry")]
public sealed class AddOutletHubSyncTelemetry : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // SyncItemsCompleted and SyncItemsTotal are bigint, while SyncProgressPercent is int. In
        // existing rows the counters and IsSyncInProgress start at 0, and SyncStage starts as an
        // empty string.
        migrationBuilder.Sql("""
IF COL_LENGTH(N'dbo.OutletHubRegistrations', N'LastCloudContactUtc') IS NULL
    ALTER TABLE dbo.OutletHubRegistrations ADD LastCloudContactUtc datetime2 NULL;
IF COL_LENGTH(N'dbo.OutletHubRegistrations', N'LastSuccessfulSyncUtc') IS NULL
    ALTER TABLE dbo.OutletHubRegistrations ADD LastSuccessfulSyncUtc datetime2 NULL;
IF COL_LENGTH(N'dbo.OutletHubRegistrations', N'LastDownloadAtUtc') IS NULL
    ALTER TABLE dbo.OutletHubRegistrations ADD LastDownloadAtUtc datetime2 NULL;
IF COL_LENGTH(N'dbo.OutletHubRegistrations', N'IsSyncInProgress') IS NULL
    ALTER TABLE dbo.OutletHubRegistrations ADD IsSyncInProgress bit NOT NULL
        CONSTRAINT DF_OutletHubRegistrations_IsSyncInProgress DEFAULT 0;
IF COL_LENGTH(N'dbo.OutletHubRegistrations', N'SyncProgressPercent') IS NULL
    ALTER TABLE dbo.OutletHubRegistrations ADD SyncProgressPercent int NOT NULL
        CONSTRAINT DF_OutletHubRegistrations_SyncProgressPercent DEFAULT 0;
IF COL_LENGTH(N'dbo.OutletHubRegistrations', N'SyncItemsCompleted') IS NULL
    ALTER TABLE dbo.OutletHubRegistrations ADD SyncItemsCompleted bigint NOT NULL
        CONSTRAINT DF_OutletHubRegistrations_SyncItemsCompleted DEFAULT 0;
IF COL_LENGTH(N'dbo.OutletHubRegistrations', N'SyncItemsTotal') IS NULL
    ALTER TABLE dbo.OutletHubRegistrations ADD SyncItemsTotal bigint NOT NULL
        CONSTRAINT DF_OutletHubRegistrations_SyncItemsTotal DEFAULT 0;
IF COL_LENGTH(N'dbo.OutletHubRegistrations', N'SyncStage') IS NULL
    ALTER TABLE dbo.OutletHubRegistrations ADD SyncStage nvarchar(240) NOT NULL
        CONSTRAINT DF_OutletHubRegistrations_SyncStage DEFAULT N'';
""");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The SELECT appends one DROP CONSTRAINT statement for each matching default, found by
        // joining each constraint to its column through parent_column_id. QUOTENAME brackets each
        // name so it is used as an identifier. If nothing matches, for example on a second
        // rollback, @sql stays empty, LEN is 0 and nothing executes. The column drops that follow
        // run in the reverse of the order Up added them, and each is skipped when COL_LENGTH
        // returns NULL.
        migrationBuilder.Sql("""
DECLARE @sql nvarchar(max)=N'';
SELECT @sql += N'ALTER TABLE dbo.OutletHubRegistrations DROP CONSTRAINT '+QUOTENAME(dc.name)+N';'
FROM sys.default_constraints dc
JOIN sys.columns c ON c.object_id=dc.parent_object_id AND c.column_id=dc.parent_column_id
WHERE dc.parent_object_id=OBJECT_ID(N'dbo.OutletHubRegistrations')
  AND c.name IN(N'IsSyncInProgress',N'SyncProgressPercent',N'SyncItemsCompleted',N'SyncItemsTotal',N'SyncStage');
IF LEN(@sql)>0 EXEC sys.sp_executesql @sql;
IF COL_LENGTH(N'dbo.OutletHubRegistrations', N'SyncStage') IS NOT NULL ALTER TABLE dbo.OutletHubRegistrations DROP COLUMN SyncStage;
IF COL_LENGTH(N'dbo.OutletHubRegistrations', N'SyncItemsTotal') IS NOT NULL ALTER TABLE dbo.OutletHubRegistrations DROP COLUMN SyncItemsTotal;
IF COL_LENGTH(N'dbo.OutletHubRegistrations', N'SyncItemsCompleted') IS NOT NULL ALTER TABLE dbo.OutletHubRegistrations DROP COLUMN SyncItemsCompleted;
IF COL_LENGTH(N'dbo.OutletHubRegistrations', N'SyncProgressPercent') IS NOT NULL ALTER TABLE dbo.OutletHubRegistrations DROP COLUMN SyncProgressPercent;
IF COL_LENGTH(N'dbo.OutletHubRegistrations', N'IsSyncInProgress') IS NOT NULL ALTER TABLE dbo.OutletHubRegistrations DROP COLUMN IsSyncInProgress;
IF COL_LENGTH(N'dbo.OutletHubRegistrations', N'LastDownloadAtUtc') IS NOT NULL ALTER TABLE dbo.OutletHubRegistrations DROP COLUMN LastDownloadAtUtc;
IF COL_LENGTH(N'dbo.OutletHubRegistrations', N'LastSuccessfulSyncUtc') IS NOT NULL ALTER TABLE dbo.OutletHubRegistrations DROP COLUMN LastSuccessfulSyncUtc;
IF COL_LENGTH(N'dbo.OutletHubRegistrations', N'LastCloudContactUtc') IS NOT NULL ALTER TABLE dbo.OutletHubRegistrations DROP COLUMN LastCloudContactUtc;
""");
    }
}
