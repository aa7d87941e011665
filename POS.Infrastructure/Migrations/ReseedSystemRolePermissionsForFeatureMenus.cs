/*
 * Rewrites the permission grants of the six listed roles from a fixed table. Each role's
 * comma-separated permission codes are split, matched to Permissions rows by code and inserted as
 * allowed grants. The old grants of those system roles are deleted first, so running the script
 * again gives the same result.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations
{
    [DbContext(typeof(PosDbContext))]
    [Migration("20260507190000_ReseedSystemRolePermissionsForFeatureMenus")]
    public class ReseedSystemRolePermissionsForFeatureMenus : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The delete touches only system roles whose code is in @SeedRoles, so custom roles
            // and other system roles keep their grants. STRING_SPLIT needs database compatibility
            // level 130 or higher. Each split value is trimmed before matching. The inner join
            // drops any code with no Permissions row, so a missing permission raises no error and
            // simply grants nothing. For example, CASHIER lists six codes and gets up to six rows
            // with IsAllowed = 1; if one of those codes is absent from dbo.Permissions, it gets
            // five.
            migrationBuilder.Sql(
"""
DECLARE @SeedRoles TABLE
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
INNER JOIN dbo.Permissions p ON p.Code = LTRIM(RTRIM(split.value));
""");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
