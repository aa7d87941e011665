/*
 * Adds BarcodeLabelName to Products and seeds it from Name. On rollback it removes the column's
 * default constraint and then the column.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260815162000_AddProductBarcodeLabelName")]
public sealed class AddProductBarcodeLabelName : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql("""
IF COL_LENGTH(N'dbo.Products', N'BarcodeLabelName') IS NULL
    ALTER TABLE dbo.Products ADD BarcodeLabelName nvarchar(80) NOT NULL
        CONSTRAINT DF_Products_BarcodeLabelName DEFAULT N'';
""");
        // Runs as its own statement once the column exists. It copies Name into every row whose
        // label name is still the empty default, so existing products start with their product
        // name as the label.
        migrationBuilder.Sql("UPDATE dbo.Products SET BarcodeLabelName = Name WHERE BarcodeLabelName = N'';");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The default constraint is found through the column's default_object_id and dropped first
        // with dynamic SQL, because SQL Server cannot drop the column while a default is bound to
        // it. The whole block is skipped when the column is already gone.
        migrationBuilder.Sql("""
IF COL_LENGTH(N'dbo.Products', N'BarcodeLabelName') IS NOT NULL
BEGIN
    DECLARE @constraint nvarchar(128);
    SELECT @constraint = dc.name
    FROM sys.default_constraints dc
    JOIN sys.columns c ON c.default_object_id = dc.object_id
    WHERE dc.parent_object_id = OBJECT_ID(N'dbo.Products') AND c.name = N'BarcodeLabelName';
    IF @constraint IS NOT NULL EXEC(N'ALTER TABLE dbo.Products DROP CONSTRAINT ' + QUOTENAME(@constraint));
    ALTER TABLE dbo.Products DROP COLUMN BarcodeLabelName;
END
""");
    }
}
