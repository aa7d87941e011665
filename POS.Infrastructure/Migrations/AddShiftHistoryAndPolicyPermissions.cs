/*
 * Seeds two shift permissions into the permission catalog, then rebuilds the grants of the OWNER,
 * MANAGER and CASHIER system roles from fixed code lists. Up runs two raw SQL batches in order,
 * with the catalog upsert first so the role batch can resolve the new codes when it joins against
 * dbo.Permissions. Down makes no changes, so rolling back leaves the permissions and grants in
 * place.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260523120000_AddShiftHistoryAndPolicyPermissions")]
public class AddShiftHistoryAndPolicyPermissions : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Must run before RoleAssignmentSql, because a code not yet in dbo.Permissions would be
        // dropped silently by the inner join there rather than raising an error.
        migrationBuilder.Sql(CatalogSql);
        migrationBuilder.Sql(RoleAssignmentSql);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
    }

    /// <summary>
    /// MERGE keyed on Code lets the batch run again without duplicates. An existing row with the
    /// same code has its name, group, description and display order overwritten and is reactivated
    /// with IsActive = 1. Otherwise a new active row is inserted.
    /// </summary>
    private const string CatalogSql =
        """
        DECLARE @ShiftPermissions TABLE
        (
            Code nvarchar(80),
            Name nvarchar(100),
            GroupName nvarchar(60),
            Description nvarchar(250),
            DisplayOrder int
        );

        INSERT INTO @ShiftPermissions VALUES
        ('finance.shift.history.view', 'View shift history', 'Finance', 'View shift history, prior settlements, and shift reports.', 185),
        ('finance.shift.policy.manage', 'Manage shift policy', 'Finance', 'Configure shift timings, grace, overnight, and manager recovery controls.', 186);

        MERGE dbo.Permissions AS target
        USING @ShiftPermissions AS source ON target.Code = source.Code
        WHEN MATCHED THEN UPDATE SET
            Name = source.Name,
            GroupName = source.GroupName,
            Description = source.Description,
            DisplayOrder = source.DisplayOrder,
            IsActive = 1
        WHEN NOT MATCHED THEN
            INSERT (Code, Name, GroupName, Description, DisplayOrder, IsActive)
            VALUES (source.Code, source.Name, source.GroupName, source.Description, source.DisplayOrder, 1);
        """;

    /// <summary>
    /// Replaces grants rather than adding to them. Every existing grant of a system role coded
    /// OWNER, MANAGER or CASHIER is deleted. Each comma-separated code is then split, trimmed and
    /// joined to dbo.Permissions to insert an allowed grant. Unknown codes and seed roles absent
    /// from dbo.Roles produce no rows. For example, CASHIER ends with at most its seven listed
    /// grants, and any other grant it held is removed.
    /// </summary>
    private const string RoleAssignmentSql =
        """
        DECLARE @SeedRoles TABLE
        (
            Code nvarchar(40),
            Name nvarchar(80),
            Description nvarchar(250),
            PermissionCodes nvarchar(max)
        );

        INSERT INTO @SeedRoles VALUES
        ('OWNER', 'Owner Admin', 'Full client owner access for all outlet operations.', 'pos.open,pos.bill.create,pos.bill.hold,pos.bill.discount,pos.bill.void,pos.sales_return,pos.payment.collect,pos.payment.refund,tables.open,tables.move,kot.manage,grn.receive,grn.return,inventory.write_off,reports.sales.view,reports.inventory.view,reports.tax.view,reports.view,finance.shift.manage,finance.shift.history.view,finance.shift.policy.manage,finance.series.manage,finance.tax_rules.manage,configuration.manage,printing.manage,masters.outlets.manage,masters.tables.manage,masters.categories.manage,masters.products.manage,masters.menus.manage,masters.suppliers.manage,masters.uom.manage,masters.manage,users.staff.manage,users.roles.manage,users.approvals.manage,users.manage'),
        ('MANAGER', 'Manager', 'Outlet manager with billing, tables, reports, approvals, and shift control.', 'pos.open,pos.bill.create,pos.bill.hold,pos.bill.discount,pos.bill.void,pos.sales_return,pos.payment.collect,pos.payment.refund,tables.open,tables.move,kot.manage,reports.sales.view,reports.tax.view,reports.view,finance.shift.manage,finance.shift.history.view'),
        ('CASHIER', 'Cashier', 'Counter billing, shift opening, payment collection, and own shift history.', 'pos.open,pos.bill.create,pos.bill.hold,pos.payment.collect,tables.open,finance.shift.manage,finance.shift.history.view');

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
        """;
}
