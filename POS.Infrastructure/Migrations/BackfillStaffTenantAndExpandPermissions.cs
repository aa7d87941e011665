/*
 * Runs four scripts in order. They give unassigned staff users the only client tenant, upsert the
 * permission catalogue, rebuild the seeded system roles and their permission grants, and upsert
 * the approval rules. The permission script runs before the role script because role grants are
 * joined to dbo.Permissions by code. A code that is not yet present there would be silently left
 * out. Each script is keyed on a code column, so applying it again updates existing rows instead
 * of duplicating them.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations
{
    /// <inheritdoc />
    [Migration("20260506131500_BackfillStaffTenantAndExpandPermissions")]
    [DbContext(typeof(PosDbContext))]
    public class BackfillStaffTenantAndExpandPermissions : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Tenant backfill for staff users. The count covers every row in ClientTenants, active
            // or not, so the update runs only when the table has exactly one row. That row's id is
            // then MIN(Id). Only users whose ClientTenantId is NULL change, so existing
            // assignments survive a rerun.
            migrationBuilder.Sql(@"DECLARE @OnlyClientId int;

SELECT @OnlyClientId = MIN(Id)
FROM dbo.ClientTenants;

IF (SELECT COUNT(*) FROM dbo.ClientTenants) = 1 AND @OnlyClientId IS NOT NULL
BEGIN
    UPDATE dbo.StaffUsers
    SET ClientTenantId = @OnlyClientId
    WHERE ClientTenantId IS NULL;
END");

            // Upserts 35 permission codes into dbo.Permissions, matched on Code. Matched rows get
            // the seeded name, group, description and display order, and are set active again even
            // if they had been deactivated. Missing codes are inserted as active. The MERGE has no
            // NOT MATCHED BY SOURCE branch, so permissions that are absent from this list keep
            // whatever values they already have. The display order runs in steps of ten, with
            // reports.view at 175 placed between 170 and 180.
            migrationBuilder.Sql(@"DECLARE @SeedPermissions TABLE
(
    Code nvarchar(80),
    Name nvarchar(100),
    GroupName nvarchar(60),
    Description nvarchar(250),
    DisplayOrder int
);

INSERT INTO @SeedPermissions VALUES
('pos.open', 'Open POS', 'POS', 'Open the POS billing screen.', 10),
('pos.bill.create', 'Create bill', 'POS', 'Add items and create active bills.', 20),
('pos.bill.hold', 'Hold or park bill', 'POS', 'Hold, restore, and park customer bills.', 30),
('pos.bill.discount', 'Apply discount', 'Billing', 'Apply item or bill level discount.', 40),
('pos.bill.void', 'Void or clear bill', 'Billing', 'Void, clear, or cancel a running bill.', 50),
('pos.sales_return', 'Process sales return', 'Billing', 'Create and approve sales return billing.', 60),
('pos.payment.collect', 'Collect payment', 'Billing', 'Collect cash, card, wallet, due, or split payments.', 70),
('pos.payment.refund', 'Refund payment', 'Billing', 'Refund or reverse an already collected payment.', 80),
('tables.open', 'Open table orders', 'Tables', 'Open dine-in tables and create table orders.', 90),
('tables.move', 'Move or merge table', 'Tables', 'Move, merge, or split dine-in tables.', 100),
('kot.manage', 'Manage KOT', 'Kitchen', 'Send, reprint, or cancel KOT items.', 110),
('grn.receive', 'Receive GRN', 'Inventory', 'Create, save, and complete goods receipt notes.', 120),
('grn.return', 'Process purchase return', 'Inventory', 'Create supplier purchase returns from GRN records.', 130),
('inventory.write_off', 'Write off stock', 'Inventory', 'Adjust or write off damaged and expired inventory.', 140),
('reports.sales.view', 'View sales reports', 'Reports', 'View sales history, invoice lists, and billing reports.', 150),
('reports.inventory.view', 'View inventory reports', 'Reports', 'View inventory valuation, reorder, ageing, and stock ledger reports.', 160),
('reports.tax.view', 'View tax reports', 'Reports', 'View GST summaries, sales tax, and purchase tax reports.', 170),
('reports.view', 'View reports', 'Reports', 'View sales and operational reports.', 175),
('finance.shift.manage', 'Manage shift', 'Finance', 'Open shifts, count opening cash, and close day/shift.', 180),
('finance.series.manage', 'Manage invoice series', 'Finance', 'Configure invoice and KOT numbering series.', 190),
('finance.tax_rules.manage', 'Manage tax rules', 'Finance', 'Configure GST rules, cess, and billing tax setup.', 200),
('configuration.manage', 'Manage configuration', 'Configuration', 'Update POS configuration, receipt template, and business settings.', 210),
('printing.manage', 'Manage print routes', 'Configuration', 'Configure print routes, printers, and print queue settings.', 220),
('masters.outlets.manage', 'Manage outlets', 'Masters', 'Create and edit outlets for the tenant.', 230),
('masters.tables.manage', 'Manage tables', 'Masters', 'Create dining areas and auto-generate table layouts.', 240),
('masters.categories.manage', 'Manage categories', 'Masters', 'Create categories and sub-categories for products.', 250),
('masters.products.manage', 'Manage products', 'Masters', 'Create products, variants, tax mapping, and stock behavior.', 260),
('masters.menus.manage', 'Manage menus', 'Masters', 'Create, publish, clone, and roll out menus across outlets.', 270),
('masters.suppliers.manage', 'Manage suppliers', 'Masters', 'Create and maintain supplier records used by GRN.', 280),
('masters.uom.manage', 'Manage UOM', 'Masters', 'Manage unit-of-measure master records.', 290),
('masters.manage', 'Manage masters', 'Masters', 'Manage outlets, menus, products, categories, taxes, and settings.', 300),
('users.staff.manage', 'Manage staff users', 'Permissions', 'Create staff users, passwords, PIN, and outlet access.', 310),
('users.roles.manage', 'Manage roles', 'Permissions', 'Create and edit role permission bundles.', 320),
('users.approvals.manage', 'Manage approval rules', 'Permissions', 'Configure sensitive action approvals and audit access.', 330),
('users.manage', 'Manage users and roles', 'Permissions', 'Create staff, roles, permissions, and approval rules.', 340);

MERGE dbo.Permissions AS target
USING @SeedPermissions AS source ON target.Code = source.Code
WHEN MATCHED THEN UPDATE SET
    Name = source.Name,
    GroupName = source.GroupName,
    Description = source.Description,
    DisplayOrder = source.DisplayOrder,
    IsActive = 1
WHEN NOT MATCHED THEN
    INSERT (Code, Name, GroupName, Description, DisplayOrder, IsActive)
    VALUES (source.Code, source.Name, source.GroupName, source.Description, source.DisplayOrder, 1);");

            // Upserts six system roles by Code and forces IsSystem and IsActive to 1. It then
            // deletes every grant held by those roles and rebuilds the grants from the
            // comma-separated lists. Grants that were added to these roles outside the seed are
            // removed. STRING_SPLIT yields one row per code, trimmed before joining. CASHIER's
            // list of six codes becomes six RolePermissions rows, all with IsAllowed 1. The OWNER
            // list names all 35 seeded codes, so it gets 35 rows. A code with no Permissions row
            // is dropped by the inner join.
            migrationBuilder.Sql(@"DECLARE @SeedRoles TABLE
(
    Code nvarchar(40),
    Name nvarchar(80),
    Description nvarchar(250),
    PermissionCodes nvarchar(max)
);

INSERT INTO @SeedRoles VALUES
('OWNER', 'Owner Admin', 'Full client owner access for all outlet operations.', 'pos.open,pos.bill.create,pos.bill.hold,pos.bill.discount,pos.bill.void,pos.sales_return,pos.payment.collect,pos.payment.refund,tables.open,tables.move,kot.manage,grn.receive,grn.return,inventory.write_off,reports.sales.view,reports.inventory.view,reports.tax.view,reports.view,finance.shift.manage,finance.series.manage,finance.tax_rules.manage,configuration.manage,printing.manage,masters.outlets.manage,masters.tables.manage,masters.categories.manage,masters.products.manage,masters.menus.manage,masters.suppliers.manage,masters.uom.manage,masters.manage,users.staff.manage,users.roles.manage,users.approvals.manage,users.manage'),
('MANAGER', 'Manager', 'Outlet manager with billing, tables, reports, and approval access.', 'pos.open,pos.bill.create,pos.bill.hold,pos.bill.discount,pos.bill.void,pos.sales_return,pos.payment.collect,pos.payment.refund,tables.open,tables.move,kot.manage,reports.sales.view,reports.tax.view,reports.view,finance.shift.manage'),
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

            // Upserts ten approval rules by ActionCode, and each MinimumPermissionCode is one of
            // the permission codes seeded above. On match, only the descriptive fields, display
            // order, IsActive and UpdatedAt are overwritten. RequiresApproval and ApproverRoleId
            // are not touched, so an approval set up earlier is kept. New rules start with
            // RequiresApproval 0 and no approver role, so they stay inactive as gates until
            // someone configures them.
            migrationBuilder.Sql(@"DECLARE @ApprovalSeeds TABLE
(
    ActionCode nvarchar(80),
    ActionName nvarchar(120),
    GroupName nvarchar(80),
    Description nvarchar(250),
    MinimumPermissionCode nvarchar(80),
    DisplayOrder int
);

INSERT INTO @ApprovalSeeds VALUES
('billing.discount', 'Approve discount', 'Billing', 'Require approval before discounting a running bill.', 'pos.bill.discount', 10),
('billing.void', 'Void bill', 'Billing', 'Require approval before voiding a bill.', 'pos.bill.void', 20),
('billing.clear', 'Clear bill', 'Billing', 'Require approval before clearing all current cart lines.', 'pos.bill.void', 30),
('billing.sales_return', 'Sales return', 'Billing', 'Require approval before switching the bill into sales return mode.', 'pos.sales_return', 40),
('payment.refund', 'Refund payment', 'Billing', 'Require approval before refunding an already collected payment.', 'pos.payment.refund', 50),
('kot.cancel', 'Cancel KOT item', 'Kitchen', 'Require approval before cancelling kitchen items after KOT.', 'kot.manage', 60),
('table.move_merge', 'Move or merge table', 'Tables', 'Require approval before moving or merging live tables.', 'tables.move', 70),
('cash.drawer_open', 'Manual cash drawer open', 'Finance', 'Require approval before manually opening the cash drawer outside a normal billing event.', 'finance.shift.manage', 80),
('masters.delete', 'Delete master data', 'Masters', 'Require approval before deleting outlet setup, menu records, products, or categories.', 'masters.manage', 90),
('inventory.write_off', 'Write off stock', 'Inventory', 'Require approval before recording damaged, expired, or missing stock write-off.', 'inventory.write_off', 100);

MERGE dbo.ApprovalRules AS target
USING @ApprovalSeeds AS source ON target.ActionCode = source.ActionCode
WHEN MATCHED THEN UPDATE SET
    ActionName = source.ActionName,
    GroupName = source.GroupName,
    Description = source.Description,
    MinimumPermissionCode = source.MinimumPermissionCode,
    DisplayOrder = source.DisplayOrder,
    IsActive = 1,
    UpdatedAt = SYSUTCDATETIME()
WHEN NOT MATCHED THEN
    INSERT (ActionCode, ActionName, GroupName, Description, RequiresApproval, ApproverRoleId, MinimumPermissionCode, IsActive, DisplayOrder, UpdatedAt)
    VALUES (source.ActionCode, source.ActionName, source.GroupName, source.Description, 0, NULL, source.MinimumPermissionCode, 1, source.DisplayOrder, SYSUTCDATETIME());");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // This repair/seed migration is intentionally non-destructive on rollback.
        }
    }
}
