/*
 * Adds a NOT NULL int PhotoRetentionHours column to dbo.CustomOrderBookingChannels, sets existing
 * rows to the default of 24, and drops the column on rollback.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;
#nullable disable
namespace POS.Infrastructure.Migrations;
[DbContext(typeof(PosDbContext))][Migration("20260914150000_AddCustomOrderPhotoRetention")]
public sealed class AddCustomOrderPhotoRetention : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql(@"IF COL_LENGTH('dbo.CustomOrderBookingChannels','PhotoRetentionHours') IS NULL
    ALTER TABLE dbo.CustomOrderBookingChannels ADD PhotoRetentionHours int NOT NULL
        CONSTRAINT DF_CustomOrderBookingChannels_PhotoRetentionHours DEFAULT 24;");
    }
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Unlike Up, this runs without a COL_LENGTH check. The constraint is removed first because
        // SQL Server will not drop a column that is bound to a default.
        migrationBuilder.Sql(@"ALTER TABLE dbo.CustomOrderBookingChannels DROP CONSTRAINT DF_CustomOrderBookingChannels_PhotoRetentionHours;
ALTER TABLE dbo.CustomOrderBookingChannels DROP COLUMN PhotoRetentionHours;");
    }
}
