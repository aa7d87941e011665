/*
 * Creates a journal table that records which migration id was applied at which hub version, when,
 * and on which machine. Up creates the table only when it is absent, so a second run does nothing.
 * Down removes the table.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations
{
    [DbContext(typeof(PosDbContext))]
    [Migration("20260726213000_AddOutletHubSchemaUpgradeJournal")]
    public class AddOutletHubSchemaUpgradeJournal : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The unique constraint on (MigrationId, HubVersion) rejects a second row for the same
            // pair. AppliedAtUtc falls back to the server's UTC clock and MachineName to an empty
            // string when an insert leaves them out. The index keeps rows sorted newest first.
            migrationBuilder.Sql("""
IF OBJECT_ID(N'dbo.OutletHubSchemaUpgradeJournal', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.OutletHubSchemaUpgradeJournal
    (
        Id bigint IDENTITY(1,1) NOT NULL
            CONSTRAINT PK_OutletHubSchemaUpgradeJournal PRIMARY KEY,
        MigrationId nvarchar(150) NOT NULL,
        HubVersion nvarchar(40) NOT NULL,
        AppliedAtUtc datetime2 NOT NULL
            CONSTRAINT DF_OutletHubSchemaUpgradeJournal_AppliedAtUtc DEFAULT SYSUTCDATETIME(),
        MachineName nvarchar(128) NOT NULL
            CONSTRAINT DF_OutletHubSchemaUpgradeJournal_MachineName DEFAULT N'',
        CONSTRAINT UX_OutletHubSchemaUpgradeJournal_MigrationVersion
            UNIQUE (MigrationId, HubVersion)
    );

    CREATE INDEX IX_OutletHubSchemaUpgradeJournal_AppliedAtUtc
        ON dbo.OutletHubSchemaUpgradeJournal(AppliedAtUtc DESC);
END;
""");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // IF EXISTS lets the rollback succeed even when the table is already gone. Every
            // journal row is lost with the table.
            migrationBuilder.Sql("DROP TABLE IF EXISTS dbo.OutletHubSchemaUpgradeJournal;");
        }
    }
}
