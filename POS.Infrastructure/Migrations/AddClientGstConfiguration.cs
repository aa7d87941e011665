/*
 * Adds GST registration fields to client tenants and fills the legal name from the existing name.
 * Each column is added only when missing, so a rerun or a partly applied database skips the steps
 * already done. The two default constraints give existing rows a value for the NOT NULL columns,
 * and they carry names so Down can drop them before the columns.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260621213000_AddClientGstConfiguration")]
public class AddClientGstConfiguration : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The UPDATE runs through EXEC so that it is compiled only after the ALTER has added
        // LegalName; written directly, the whole batch would fail to compile on a database where
        // the column does not exist yet. A row whose LegalName is empty or only spaces, such as
        // one just given the default, takes its Name.
        migrationBuilder.Sql("""
            IF COL_LENGTH('dbo.ClientTenants', 'IsGstRegistered') IS NULL
            BEGIN
                ALTER TABLE dbo.ClientTenants
                ADD IsGstRegistered bit NOT NULL
                    CONSTRAINT DF_ClientTenants_IsGstRegistered DEFAULT (1);
            END;

            IF COL_LENGTH('dbo.ClientTenants', 'Gstin') IS NULL
            BEGIN
                ALTER TABLE dbo.ClientTenants
                ADD Gstin nvarchar(30) NOT NULL
                    CONSTRAINT DF_ClientTenants_Gstin DEFAULT (N'');
            END;

            IF COL_LENGTH('dbo.ClientTenants', 'LegalName') IS NULL
            BEGIN
                ALTER TABLE dbo.ClientTenants
                ADD LegalName nvarchar(180) NOT NULL
                    CONSTRAINT DF_ClientTenants_LegalName DEFAULT (N'');
            END;

            EXEC(N'UPDATE dbo.ClientTenants
                   SET LegalName = Name
                   WHERE NULLIF(LTRIM(RTRIM(LegalName)), N'''') IS NULL;');
            """);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Each default constraint is dropped before its column, because SQL Server will not drop a
        // column that a default constraint is still bound to.
        migrationBuilder.Sql("""
            IF COL_LENGTH('dbo.ClientTenants', 'LegalName') IS NOT NULL
            BEGIN
                ALTER TABLE dbo.ClientTenants DROP CONSTRAINT IF EXISTS DF_ClientTenants_LegalName;
                ALTER TABLE dbo.ClientTenants DROP COLUMN LegalName;
            END;

            IF COL_LENGTH('dbo.ClientTenants', 'Gstin') IS NOT NULL
            BEGIN
                ALTER TABLE dbo.ClientTenants DROP CONSTRAINT IF EXISTS DF_ClientTenants_Gstin;
                ALTER TABLE dbo.ClientTenants DROP COLUMN Gstin;
            END;

            IF COL_LENGTH('dbo.ClientTenants', 'IsGstRegistered') IS NOT NULL
            BEGIN
                ALTER TABLE dbo.ClientTenants DROP CONSTRAINT IF EXISTS DF_ClientTenants_IsGstRegistered;
                ALTER TABLE dbo.ClientTenants DROP COLUMN IsGstRegistered;
            END;
            """);
    }
}
