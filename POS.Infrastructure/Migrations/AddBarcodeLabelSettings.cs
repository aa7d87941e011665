/*
 * Creates the BarcodeLabelSettings table that the later barcode migrations alter, holding label
 * settings per client tenant. The create runs only when OBJECT_ID with type U finds no user table
 * of that name, so an existing table is left as it is. Down drops the table if it is present.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable
namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260816093000_AddBarcodeLabelSettings")]
public sealed class AddBarcodeLabelSettings : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // No column has a default, so every insert must supply all values. The unique index on
        // ClientTenantId allows at most one row per tenant, and a second insert for the same
        // tenant fails.
        migrationBuilder.Sql("""
IF OBJECT_ID(N'dbo.BarcodeLabelSettings', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.BarcodeLabelSettings(
        Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_BarcodeLabelSettings PRIMARY KEY,
        ClientTenantId int NOT NULL,
        PresetKey nvarchar(30) NOT NULL, BarcodeSource nvarchar(20) NOT NULL, PriceStyle nvarchar(20) NOT NULL, Symbology nvarchar(30) NOT NULL,
        ClientName nvarchar(140) NOT NULL, ContactNumber nvarchar(30) NOT NULL, SecretCodeName nvarchar(20) NOT NULL,
        ShowProductName bit NOT NULL, ShowBrand bit NOT NULL, ShowSku bit NOT NULL, ShowHumanCode bit NOT NULL, ShowClientName bit NOT NULL,
        ShowContact bit NOT NULL, ShowSecretMargin bit NOT NULL, ShowBorder bit NOT NULL,
        BoldClient bit NOT NULL, BoldProduct bit NOT NULL, BoldPrice bit NOT NULL, BoldBrand bit NOT NULL, BoldSku bit NOT NULL,
        BoldDigits bit NOT NULL, BoldContact bit NOT NULL, BoldSecret bit NOT NULL, PreviewActualSize bit NOT NULL, UpdatedAt datetime2 NOT NULL
    );
    CREATE UNIQUE INDEX IX_BarcodeLabelSettings_ClientTenantId ON dbo.BarcodeLabelSettings(ClientTenantId);
END
""");
    }

    protected override void Down(MigrationBuilder migrationBuilder) => migrationBuilder.Sql("DROP TABLE IF EXISTS dbo.BarcodeLabelSettings;");
}
