/*
 * Moves every barcode label print route that used a native or TSPL connection, through either the
 * print bridge or Windows direct, to the raster print bridge, and sets UpdatedAt to the current
 * UTC time.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260903120000_ReplaceNativeLabelWorkflowsWithRaster")]
public sealed class ReplaceNativeLabelWorkflowsWithRaster : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Routes of other print types or other connection types are left alone. After one run no
        // row matches, so running it again changes nothing.
        migrationBuilder.Sql("""
UPDATE dbo.PrintRoutes
SET ConnectionType=N'Print Bridge (Raster)', UpdatedAt=SYSUTCDATETIME()
WHERE PrintType=N'Barcode Label'
  AND ConnectionType IN (N'Print Bridge (Native)',N'Print Bridge (TSPL)',N'Windows Direct (Native)',N'Windows Direct (TSPL)');
""");
    }

    protected override void Down(MigrationBuilder migrationBuilder) { }
}
