/*
 * Adds device, app and activity tracking columns to dbo.AuthSessions, plus an index for looking up
 * sessions by device. Up and Down each run a single T-SQL batch. Every change is guarded by an
 * existence check, so the batch can run against a table that already has some of the columns. Down
 * reverses the changes in a fixed order: first the index, then the bound defaults, then the
 * columns.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations;

/// <summary>
/// The DbContext and Migration attributes let EF Core find this class and place it in the migration
/// history for PosDbContext.
/// </summary>
[DbContext(typeof(PosDbContext))]
[Migration("20260811153000_AddDeviceSessionControl")]
public class AddDeviceSessionControl : Migration
{
    /// <summary>
    /// Adds each column only when COL_LENGTH reports it is absent. Text columns are NOT NULL with
    /// named defaults, so rows that already exist are filled on add: AppCode gets 'WEB' and the
    /// others get an empty string. The two timestamp columns stay nullable and start as NULL.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The index covers DeviceId, RevokedAt, ExpiresAt and LastSeenAtUtc. It is created last
        // because it needs DeviceId and LastSeenAtUtc to exist already.
        migrationBuilder.Sql("""
IF COL_LENGTH(N'dbo.AuthSessions', N'DeviceId') IS NULL
    ALTER TABLE dbo.AuthSessions ADD DeviceId nvarchar(160) NOT NULL CONSTRAINT DF_AuthSessions_DeviceId DEFAULT N'';
IF COL_LENGTH(N'dbo.AuthSessions', N'DeviceName') IS NULL
    ALTER TABLE dbo.AuthSessions ADD DeviceName nvarchar(160) NOT NULL CONSTRAINT DF_AuthSessions_DeviceName DEFAULT N'';
IF COL_LENGTH(N'dbo.AuthSessions', N'AppCode') IS NULL
    ALTER TABLE dbo.AuthSessions ADD AppCode nvarchar(40) NOT NULL CONSTRAINT DF_AuthSessions_AppCode DEFAULT N'WEB';
IF COL_LENGTH(N'dbo.AuthSessions', N'AppVersion') IS NULL
    ALTER TABLE dbo.AuthSessions ADD AppVersion nvarchar(40) NOT NULL CONSTRAINT DF_AuthSessions_AppVersion DEFAULT N'';
IF COL_LENGTH(N'dbo.AuthSessions', N'Platform') IS NULL
    ALTER TABLE dbo.AuthSessions ADD Platform nvarchar(80) NOT NULL CONSTRAINT DF_AuthSessions_Platform DEFAULT N'';
IF COL_LENGTH(N'dbo.AuthSessions', N'HubRole') IS NULL
    ALTER TABLE dbo.AuthSessions ADD HubRole nvarchar(40) NOT NULL CONSTRAINT DF_AuthSessions_HubRole DEFAULT N'';
IF COL_LENGTH(N'dbo.AuthSessions', N'LastSeenAtUtc') IS NULL
    ALTER TABLE dbo.AuthSessions ADD LastSeenAtUtc datetime2 NULL;
IF COL_LENGTH(N'dbo.AuthSessions', N'LastValidatedAtUtc') IS NULL
    ALTER TABLE dbo.AuthSessions ADD LastValidatedAtUtc datetime2 NULL;
IF COL_LENGTH(N'dbo.AuthSessions', N'RevokedReason') IS NULL
    ALTER TABLE dbo.AuthSessions ADD RevokedReason nvarchar(300) NOT NULL CONSTRAINT DF_AuthSessions_RevokedReason DEFAULT N'';
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id=OBJECT_ID(N'dbo.AuthSessions') AND name=N'IX_AuthSessions_DeviceActivity')
    CREATE INDEX IX_AuthSessions_DeviceActivity ON dbo.AuthSessions(DeviceId, RevokedAt, ExpiresAt, LastSeenAtUtc);
""");
    }

    /// <summary>
    /// SQL Server will not drop a column that is still referenced by an index or a default
    /// constraint. The index and the defaults are therefore removed before any column is dropped.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The DROP CONSTRAINT statements are built from sys.default_constraints joined on the
        // column id, so they work whatever the defaults are named. The LEN check skips
        // sp_executesql when no default matches and the string is still empty.
        migrationBuilder.Sql("""
IF EXISTS (SELECT 1 FROM sys.indexes WHERE object_id=OBJECT_ID(N'dbo.AuthSessions') AND name=N'IX_AuthSessions_DeviceActivity')
    DROP INDEX IX_AuthSessions_DeviceActivity ON dbo.AuthSessions;
DECLARE @dropDefaults nvarchar(max)=N'';
SELECT @dropDefaults += N'ALTER TABLE dbo.AuthSessions DROP CONSTRAINT ' + QUOTENAME(dc.name) + N';'
FROM sys.default_constraints dc
JOIN sys.columns c ON c.object_id=dc.parent_object_id AND c.column_id=dc.parent_column_id
WHERE dc.parent_object_id=OBJECT_ID(N'dbo.AuthSessions')
  AND c.name IN (N'DeviceId',N'DeviceName',N'AppCode',N'AppVersion',N'Platform',N'HubRole',N'RevokedReason');
IF LEN(@dropDefaults)>0 EXEC sys.sp_executesql @dropDefaults;
IF COL_LENGTH(N'dbo.AuthSessions', N'RevokedReason') IS NOT NULL ALTER TABLE dbo.AuthSessions DROP COLUMN RevokedReason;
IF COL_LENGTH(N'dbo.AuthSessions', N'LastValidatedAtUtc') IS NOT NULL ALTER TABLE dbo.AuthSessions DROP COLUMN LastValidatedAtUtc;
IF COL_LENGTH(N'dbo.AuthSessions', N'LastSeenAtUtc') IS NOT NULL ALTER TABLE dbo.AuthSessions DROP COLUMN LastSeenAtUtc;
IF COL_LENGTH(N'dbo.AuthSessions', N'HubRole') IS NOT NULL ALTER TABLE dbo.AuthSessions DROP COLUMN HubRole;
IF COL_LENGTH(N'dbo.AuthSessions', N'Platform') IS NOT NULL ALTER TABLE dbo.AuthSessions DROP COLUMN Platform;
IF COL_LENGTH(N'dbo.AuthSessions', N'AppVersion') IS NOT NULL ALTER TABLE dbo.AuthSessions DROP COLUMN AppVersion;
IF COL_LENGTH(N'dbo.AuthSessions', N'AppCode') IS NOT NULL ALTER TABLE dbo.AuthSessions DROP COLUMN AppCode;
IF COL_LENGTH(N'dbo.AuthSessions', N'DeviceName') IS NOT NULL ALTER TABLE dbo.AuthSessions DROP COLUMN DeviceName;
IF COL_LENGTH(N'dbo.AuthSessions', N'DeviceId') IS NOT NULL ALTER TABLE dbo.AuthSessions DROP COLUMN DeviceId;
""");
    }
}
