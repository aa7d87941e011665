/*
 * Creates a per-outlet barcode counter, seeds it with the highest number already used in product
 * and variant barcodes, and puts it under the tenant security policy. LastNumber is held to 0
 * through 99999999, the range of an eight-digit field.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable
namespace POS.Infrastructure.Migrations;

[DbContext(typeof(Data.PosDbContext))]
[Migration("20260911110000_AddOutletBarcodeHighWater")]
public sealed class AddOutletBarcodeHighWater : Migration
{
    protected override void Up(MigrationBuilder m)
    {
        // A barcode counts only if it is 20 characters long, starts with ZB plus the outlet id
        // zero-padded to 10 digits, and has a numeric eight-digit tail from position 13. For
        // example, outlet 42 needs the prefix ZB0000000042, and ZB000000004200000137 yields 137.
        // Product barcodes take their outlet from the category. Outlets with no matching barcode
        // get no counter row.
        m.Sql(@"CREATE TABLE dbo.OutletBarcodeCounters(ClientTenantId int NOT NULL,OutletId int NOT NULL,LastNumber int NOT NULL,
 CONSTRAINT PK_OutletBarcodeCounters PRIMARY KEY(ClientTenantId,OutletId),CONSTRAINT CK_OutletBarcodeCounters_Range CHECK(LastNumber BETWEEN 0 AND 99999999));
INSERT dbo.OutletBarcodeCounters(ClientTenantId,OutletId,LastNumber)
SELECT b.ClientTenantId,b.OutletId,MAX(TRY_CONVERT(int,SUBSTRING(b.Barcode,13,8))) FROM
(SELECT p.ClientTenantId,c.OutletId,p.Barcode FROM dbo.Products p JOIN dbo.Categories c ON c.Id=p.CategoryId
 UNION ALL SELECT v.ClientTenantId,c.OutletId,v.Barcode FROM dbo.ProductVariants v JOIN dbo.Products p ON p.Id=v.ProductId JOIN dbo.Categories c ON c.Id=p.CategoryId) b
WHERE b.ClientTenantId IS NOT NULL AND b.OutletId>0 AND LEN(b.Barcode)=20
 AND LEFT(b.Barcode,12)=CONCAT(N'ZB',RIGHT(CONCAT(N'0000000000',b.OutletId),10)) AND TRY_CONVERT(int,SUBSTRING(b.Barcode,13,8)) IS NOT NULL
GROUP BY b.ClientTenantId,b.OutletId;
EXEC(N'ALTER SECURITY POLICY Security.TenantFoundationPolicy ADD FILTER PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.OutletBarcodeCounters');
EXEC(N'ALTER SECURITY POLICY Security.TenantFoundationPolicy ADD BLOCK PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.OutletBarcodeCounters AFTER INSERT');", false);
    }
    protected override void Down(MigrationBuilder m) => throw new NotSupportedException("Retain allocated barcode ranges.");
}
