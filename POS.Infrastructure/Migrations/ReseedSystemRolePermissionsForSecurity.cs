/*
 * Rebuilds the six seeded system roles and their permission grants, using the same role, MERGE and
 * grant-rebuild script as the staff backfill migration, with only MANAGER's description worded
 * differently. It reads the permission catalogue but does not reseed it, so a role code can grant
 * only permissions that already exist in dbo.Permissions.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PosDbContext))]
    [Migration("20260507170000_ReseedSystemRolePermissionsForSecurity")]
    public class ReseedSystemRolePermissionsForSecurity : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // MERGE updates or inserts each role by Code and marks it as a system role. This
            // ensures the following DELETE, which filters on IsSystem = 1, reaches every seeded
            // role and clears its grants, including grants added by hand. The INSERT then splits
            // each list on commas, trims each code and joins it to dbo.Permissions. KITCHEN ends
            // up with one grant, kot.manage. Any code missing from Permissions produces no row and
            // raises no error. Roles not named in the seed keep their grants.
            migrationBuilder.Sql(@"DECLARE @SeedRoles TABLE
(
    Code nvarchar(40),
    Name nvarchar(80),
    Description nvarchar(250),
    PermissionCodes nvarchar(max)
);

INSERT INTO @SeedRoles VALUES
('OWNER', 'Owner Admin', 'Full client owner access for all outlet operations.', 'pos.open,pos.bill.create,pos.bill.hold,pos.bill.discount,pos.bill.void,pos.sales_return,pos.payment.collect,pos.payment.refund,tables.open,tables.move,kot.manage,grn.receive,grn.return,inventory.write_off,reports.sales.view,reports.inventory.view,reports.tax.view,reports.view,finance.shift.manage,finance.series.manage,finance.tax_rules.manage,configuration.manage,printing.manage,masters.outlets.manage,masters.tables.manage,masters.categories.manage,masters.products.manage,masters.menus.manage,masters.suppliers.manage,masters.uom.manage,masters.manage,users.staff.manage,users.roles.manage,users.approvals.manage,users.manage'),
('MANAGER', 'Manager', 'Outlet manager with billing, tables, reports, approvals, and shift control.', 'pos.open,pos.bill.create,pos.bill.hold,pos.bill.discount,pos.bill.void,pos.sales_return,pos.payment.collect,pos.payment.refund,tables.open,tables.move,kot.manage,reports.sales.view,reports.tax.view,reports.view,finance.shift.manage'),
('CASHIER', 'Cashier', 'Counter billing, shift opening, and payment collection.', 'pos.open,pos.bill.create,pos.bill.hold,pos.payment.collect,tables.open,finance.shift.manage'),
('KITCHEN', 'Kitchen', 'Kitchen display and KOT handling.', 'kot.manage'),
('DELIVERY', 'Delivery Staff', 'Delivery order handling and payment collection.', 'pos.open,pos.bill.create,pos.payment.collect,reports.sales.view'),
('INVENTORY', 'Inventory Staff', 'GRN, supplier, stock adjustment, and inventory reporting.', 'grn.receive,grn.return,inventory.write_off,reports.inventory.view,reports.view,masters.products.manage,masters.categories.manage,masters.suppliers.manage,masters.uom.manage');

MERGE dbo.Roles AS target
USING @SeedRoles AS source ON target.Code = source.Code
WHEN MATCHED THEN UPDATE SET
    Name = source.Name,
    Description = source.Description,
    IsSystem = 1,
    IsActive = 1
WHEN NOT MATCHED THEN
    INSERT (Code, Name, Description, IsSystem, IsActive)
    VALUES (source.Code, source.Name, source.Description, 1, 1);

DELETE rp
FROM dbo.RolePermissions rp
INNER JOIN dbo.Roles r ON r.Id = rp.RoleId
WHERE r.IsSystem = 1
  AND r.Code IN (SELECT Code FROM @SeedRoles);

INSERT INTO dbo.RolePermissions (RoleId, PermissionId, IsAllowed)
SELECT r.Id, p.Id, 1
FROM @SeedRoles sr
INNER JOIN dbo.Roles r ON r.Code = sr.Code
CROSS APPLY STRING_SPLIT(sr.PermissionCodes, ',') split
INNER JOIN dbo.Permissions p ON p.Code = LTRIM(RTRIM(split.value));");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Role/permission reseed is intentionally non-destructive on rollback.
        }
    }
}
