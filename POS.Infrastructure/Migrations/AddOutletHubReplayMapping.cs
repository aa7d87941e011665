/*
 * Adds two columns on top of the hub tables: a nullable CloudEntityId on each sync operation and
 * an OperationalDataReady flag on each hub registration. Each add and each drop is guarded by
 * COL_LENGTH, so it is skipped when the column is already in the state being sought.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;
#nullable disable

namespace POS.Infrastructure.Migrations
{
    [DbContext(typeof(PosDbContext))]
    [Migration("20260723123000_AddOutletHubReplayMapping")]
    public class AddOutletHubReplayMapping : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // OperationalDataReady is NOT NULL, so its named default of 0 fills the rows that
            // already exist.
            migrationBuilder.Sql(@"
IF COL_LENGTH(N'dbo.OutletCloudSyncOperations', N'CloudEntityId') IS NULL
    ALTER TABLE dbo.OutletCloudSyncOperations ADD CloudEntityId int NULL;
IF COL_LENGTH(N'dbo.OutletHubRegistrations', N'OperationalDataReady') IS NULL
    ALTER TABLE dbo.OutletHubRegistrations ADD OperationalDataReady bit NOT NULL
        CONSTRAINT DF_OutletHubRegistrations_OperationalDataReady DEFAULT 0;");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // SQL Server will not drop a column while a default constraint depends on it, so the
            // constraint, named in Up for this reason, is dropped first.
            migrationBuilder.Sql(@"
IF COL_LENGTH(N'dbo.OutletCloudSyncOperations', N'CloudEntityId') IS NOT NULL
    ALTER TABLE dbo.OutletCloudSyncOperations DROP COLUMN CloudEntityId;
IF COL_LENGTH(N'dbo.OutletHubRegistrations', N'OperationalDataReady') IS NOT NULL
BEGIN
    ALTER TABLE dbo.OutletHubRegistrations DROP CONSTRAINT DF_OutletHubRegistrations_OperationalDataReady;
    ALTER TABLE dbo.OutletHubRegistrations DROP COLUMN OperationalDataReady;
END;");
        }
    }
}
