/*
 * Widens HubVersion in the outlet hub schema upgrade journal from 40 to 256 characters, and
 * narrows it back on Down, keeping the unique key on MigrationId and HubVersion in place
 * afterward. Both directions do nothing unless the table and the column exist. Down narrows the
 * column only after checking that every stored value still fits.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

namespace POS.Infrastructure.Migrations;

[Microsoft.EntityFrameworkCore.Infrastructure.DbContext(
    typeof(POS.Infrastructure.Data.PosDbContext))]
[Microsoft.EntityFrameworkCore.Migrations.Migration(
    "20260821231500_ExpandOutletHubSchemaJournalVersion")]
public class ExpandOutletHubSchemaJournalVersion : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The unique constraint covers HubVersion, and SQL Server will not alter a column used by
        // a constraint. The constraint is therefore dropped if present, the column is altered, and
        // the constraint is re-created over the new width.
        migrationBuilder.Sql(
            """
            IF OBJECT_ID(N'dbo.OutletHubSchemaUpgradeJournal', N'U') IS NOT NULL
            AND COL_LENGTH(N'dbo.OutletHubSchemaUpgradeJournal', N'HubVersion') IS NOT NULL
            BEGIN
                IF EXISTS
                (
                    SELECT 1
                    FROM sys.key_constraints
                    WHERE [name] = N'UX_OutletHubSchemaUpgradeJournal_MigrationVersion'
                      AND parent_object_id = OBJECT_ID(N'dbo.OutletHubSchemaUpgradeJournal')
                )
                BEGIN
                    ALTER TABLE dbo.OutletHubSchemaUpgradeJournal
                        DROP CONSTRAINT UX_OutletHubSchemaUpgradeJournal_MigrationVersion;
                END;

                ALTER TABLE dbo.OutletHubSchemaUpgradeJournal
                    ALTER COLUMN HubVersion nvarchar(256) NOT NULL;

                ALTER TABLE dbo.OutletHubSchemaUpgradeJournal
                    ADD CONSTRAINT UX_OutletHubSchemaUpgradeJournal_MigrationVersion
                        UNIQUE (MigrationId, HubVersion);
            END;
            """);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The length check runs before anything is dropped. A single 41-character HubVersion makes
        // THROW stop the batch with error 51000 while the constraint and the column are still
        // unchanged, instead of the narrowing failing after the constraint is already gone.
        migrationBuilder.Sql(
            """
            IF OBJECT_ID(N'dbo.OutletHubSchemaUpgradeJournal', N'U') IS NOT NULL
            AND COL_LENGTH(N'dbo.OutletHubSchemaUpgradeJournal', N'HubVersion') IS NOT NULL
            BEGIN
                IF EXISTS
                (
                    SELECT 1
                    FROM dbo.OutletHubSchemaUpgradeJournal
                    WHERE LEN(HubVersion) > 40
                )
                BEGIN
                    THROW 51000, 'Cannot reduce HubVersion to 40 characters while longer journal values exist.', 1;
                END;

                IF EXISTS
                (
                    SELECT 1
                    FROM sys.key_constraints
                    WHERE [name] = N'UX_OutletHubSchemaUpgradeJournal_MigrationVersion'
                      AND parent_object_id = OBJECT_ID(N'dbo.OutletHubSchemaUpgradeJournal')
                )
                BEGIN
                    ALTER TABLE dbo.OutletHubSchemaUpgradeJournal
                        DROP CONSTRAINT UX_OutletHubSchemaUpgradeJournal_MigrationVersion;
                END;

                ALTER TABLE dbo.OutletHubSchemaUpgradeJournal
                    ALTER COLUMN HubVersion nvarchar(40) NOT NULL;

                ALTER TABLE dbo.OutletHubSchemaUpgradeJournal
                    ADD CONSTRAINT UX_OutletHubSchemaUpgradeJournal_MigrationVersion
                        UNIQUE (MigrationId, HubVersion);
            END;
            """);
    }
}
