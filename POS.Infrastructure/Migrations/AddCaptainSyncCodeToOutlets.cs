/*
 * Adds a CaptainSyncCode column to dbo.Outlets, gives each row whose code is blank a generated
 * code, then enforces uniqueness over the non-blank codes. Down removes the index, the default
 * constraint and the column, in that order. Each step checks the catalog first, so rerunning
 * against a database that already has the column or index skips that step.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations
{
    [DbContext(typeof(PosDbContext))]
    [Migration("20260715103000_AddCaptainSyncCodeToOutlets")]
    public class AddCaptainSyncCodeToOutlets : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is NOT NULL, so it needs a default for existing rows to receive it; the
            // constraint is named so that Down can find and drop it before dropping the column.
            migrationBuilder.Sql(
                """
                IF COL_LENGTH(N'dbo.Outlets', N'CaptainSyncCode') IS NULL
                    ALTER TABLE dbo.Outlets ADD CaptainSyncCode nvarchar(24) NOT NULL CONSTRAINT DF_Outlets_CaptainSyncCode DEFAULT N'';
                """,
                suppressTransaction: false);

            // Only rows still holding the empty default are filled. Example: a NEWID of 3f2a9c10-…
            // loses its hyphens, keeps its first 8 characters and is uppercased, giving
            // CAP-3F2A9C10, which is 12 characters and fits within the 24 allowed.
            migrationBuilder.Sql(
                """
                UPDATE dbo.Outlets
                SET CaptainSyncCode = CONCAT(N'CAP-', UPPER(LEFT(REPLACE(CONVERT(varchar(36), NEWID()), '-', ''), 8)))
                WHERE CaptainSyncCode = N'';
                """,
                suppressTransaction: false);

            // The filter keeps rows with the empty default out of the index, so several blank
            // codes can coexist while every non-blank code must be distinct.
            migrationBuilder.Sql(
                """
                IF NOT EXISTS (
                    SELECT 1
                    FROM sys.indexes
                    WHERE name = N'IX_Outlets_CaptainSyncCode'
                        AND object_id = OBJECT_ID(N'dbo.Outlets')
                )
                    CREATE UNIQUE INDEX IX_Outlets_CaptainSyncCode
                    ON dbo.Outlets(CaptainSyncCode)
                    WHERE CaptainSyncCode <> N'';
                """,
                suppressTransaction: false);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The index and the default constraint both depend on the column, so they are dropped
            // first; SQL Server refuses to drop a column they still reference.
            migrationBuilder.Sql(
                """
                IF EXISTS (
                    SELECT 1
                    FROM sys.indexes
                    WHERE name = N'IX_Outlets_CaptainSyncCode'
                        AND object_id = OBJECT_ID(N'dbo.Outlets')
                )
                    DROP INDEX IX_Outlets_CaptainSyncCode ON dbo.Outlets;

                IF COL_LENGTH(N'dbo.Outlets', N'CaptainSyncCode') IS NOT NULL
                BEGIN
                    IF OBJECT_ID(N'dbo.DF_Outlets_CaptainSyncCode', N'D') IS NOT NULL
                        ALTER TABLE dbo.Outlets DROP CONSTRAINT DF_Outlets_CaptainSyncCode;

                    ALTER TABLE dbo.Outlets DROP COLUMN CaptainSyncCode;
                END;
                """,
                suppressTransaction: false);
        }
    }
}
