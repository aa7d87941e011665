/*
 * Adds a shift link to invoices and a unit-cost snapshot to invoice lines, and registers a
 * coupon-redeem permission for four roles. Up fills both new columns from existing data before it
 * adds the index and foreign key, so the key is created over values already taken from
 * ShiftSessions. Down drops the key before the index and columns it sits on.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260720220000_AddInvoiceShiftAndCostSnapshots")]
public partial class AddInvoiceShiftAndCostSnapshots : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Runs only when the Permissions table exists. The MERGE inserts the permission, or
        // refreshes and reactivates an existing row with the same code. The NOT EXISTS guard stops
        // a rerun from granting a role the permission twice.
        migrationBuilder.Sql("""
IF OBJECT_ID('dbo.Permissions', 'U') IS NOT NULL
BEGIN
    MERGE dbo.Permissions AS target
    USING (SELECT
        N'pos.coupon.redeem' AS Code,
        N'Redeem customer coupon' AS Name,
        N'Billing' AS GroupName,
        N'Apply a configured customer coupon during billing.' AS Description,
        45 AS DisplayOrder) AS source
    ON target.Code = source.Code
    WHEN MATCHED THEN UPDATE SET Name=source.Name, GroupName=source.GroupName, Description=source.Description, DisplayOrder=source.DisplayOrder, IsActive=1
    WHEN NOT MATCHED THEN INSERT (Code, Name, GroupName, Description, DisplayOrder, IsActive)
        VALUES (source.Code, source.Name, source.GroupName, source.Description, source.DisplayOrder, 1);

    INSERT INTO dbo.RolePermissions (RoleId, PermissionId, IsAllowed)
    SELECT r.Id, p.Id, 1
    FROM dbo.Roles r
    CROSS JOIN dbo.Permissions p
    WHERE r.Code IN (N'OWNER', N'MANAGER', N'CASHIER', N'DELIVERY')
      AND p.Code = N'pos.coupon.redeem'
      AND NOT EXISTS (SELECT 1 FROM dbo.RolePermissions rp WHERE rp.RoleId=r.Id AND rp.PermissionId=p.Id);
END
""");

        migrationBuilder.AddColumn<int>(
            name: "ShiftSessionId",
            table: "Invoices",
            type: "int",
            nullable: true);

        migrationBuilder.AddColumn<decimal>(
            name: "UnitCost",
            table: "InvoiceItems",
            type: "decimal(18,2)",
            precision: 18,
            scale: 2,
            nullable: false,
            defaultValue: 0m);

        // Only lines still at 0 are costed: the variant's purchase price when it is positive, else
        // the product's, else 0. A line whose variant costs 0 and whose product costs 40 gets 40.
        migrationBuilder.Sql("""
UPDATE ii
SET ii.UnitCost = CASE
    WHEN pv.PurchasePrice > 0 THEN pv.PurchasePrice
    ELSE ISNULL(p.PurchasePrice, 0)
END
FROM dbo.InvoiceItems ii
LEFT JOIN dbo.ProductVariants pv ON pv.Id = ii.ProductVariantId
LEFT JOIN dbo.Products p ON p.Id = ii.ProductId
WHERE ii.UnitCost = 0;
""");

        // Links each unlinked invoice to a shift of its outlet and tenant whose window covers the
        // invoice date; two null tenants count as a match. An open shift's window ends at the
        // current UTC time. Where windows overlap, the most recently opened shift wins, and
        // unmatched invoices keep a null link.
        migrationBuilder.Sql("""
UPDATE i
SET i.ShiftSessionId = matched.Id
FROM dbo.Invoices i
OUTER APPLY (
    SELECT TOP (1) s.Id
    FROM dbo.ShiftSessions s
    WHERE s.OutletId = i.OutletId
      AND (s.ClientTenantId = i.ClientTenantId OR (s.ClientTenantId IS NULL AND i.ClientTenantId IS NULL))
      AND i.InvoiceDate >= s.OpenedAt
      AND i.InvoiceDate <= ISNULL(s.ClosedAt, SYSUTCDATETIME())
    ORDER BY s.OpenedAt DESC
) matched
WHERE i.ShiftSessionId IS NULL
  AND matched.Id IS NOT NULL;
""");

        migrationBuilder.CreateIndex(
            name: "IX_Invoices_ShiftSessionId_InvoiceDate",
            table: "Invoices",
            columns: new[] { "ShiftSessionId", "InvoiceDate" });

        // Restrict makes deleting a shift fail while an invoice still points at it.
        migrationBuilder.AddForeignKey(
            name: "FK_Invoices_ShiftSessions_ShiftSessionId",
            table: "Invoices",
            column: "ShiftSessionId",
            principalTable: "ShiftSessions",
            principalColumn: "Id",
            onDelete: ReferentialAction.Restrict);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropForeignKey(
            name: "FK_Invoices_ShiftSessions_ShiftSessionId",
            table: "Invoices");

        migrationBuilder.DropIndex(
            name: "IX_Invoices_ShiftSessionId_InvoiceDate",
            table: "Invoices");

        migrationBuilder.DropColumn(
            name: "ShiftSessionId",
            table: "Invoices");

        migrationBuilder.DropColumn(
            name: "UnitCost",
            table: "InvoiceItems");
    }
}
