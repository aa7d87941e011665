/*
 * Seeds the GST permissions and grants them to roles. The permission rows are upserted first,
 * because the grant step joins on dbo.Permissions to resolve codes to ids. Both steps can run
 * again without creating duplicates.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260622143000_AddGstRolePermissions")]
public class AddGstRolePermissions : Migration
{
    /// <summary>
    /// MERGE matches on Code: a permission that already exists has its name, group, description and
    /// order overwritten and is set active again, and a missing one is inserted.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The grant list has 13 rows: OWNER gets all six codes, MANAGER four and INVENTORY three.
        // The inner joins skip any grant whose role code is not in dbo.Roles. NOT EXISTS skips any
        // role and permission pair that already has a row, whatever its IsAllowed value, so a
        // grant that is already set to 0 is left as it is.
        migrationBuilder.Sql("""
            DECLARE @SeedPermissions TABLE (Code nvarchar(80), Name nvarchar(100), GroupName nvarchar(60), Description nvarchar(250), DisplayOrder int);
            INSERT INTO @SeedPermissions VALUES
            ('gst.reports.view', 'View GST reports', 'GST', 'Open GST summary, filing, registers, and tax ledger reports.', 610),
            ('gst.reports.export', 'Export GST reports', 'GST', 'Export GST report PDF, Excel, and GSTR-1 JSON review files.', 620),
            ('gst.reconcile', 'Reconcile GSTR-2B', 'GST', 'Import GSTR-2B JSON and compare supplier ITC with completed GRNs.', 630),
            ('gst.config.manage', 'Manage GST setup', 'GST', 'Manage client GST registration, GSTIN, and tax rules.', 640),
            ('gst.hsn.manage', 'Manage HSN mapping', 'GST', 'Update product HSN, GST type, tax rate, and cess mapping.', 650),
            ('gst.purchase.view', 'View purchase ITC', 'GST', 'View purchase GST, supplier ITC, and GRN tax registers.', 660);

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
                VALUES (source.Code, source.Name, source.GroupName, source.Description, source.DisplayOrder, 1);

            DECLARE @RoleGrants TABLE (RoleCode nvarchar(40), PermissionCode nvarchar(80));
            INSERT INTO @RoleGrants VALUES
            ('OWNER', 'gst.reports.view'),
            ('OWNER', 'gst.reports.export'),
            ('OWNER', 'gst.reconcile'),
            ('OWNER', 'gst.config.manage'),
            ('OWNER', 'gst.hsn.manage'),
            ('OWNER', 'gst.purchase.view'),
            ('MANAGER', 'gst.reports.view'),
            ('MANAGER', 'gst.reports.export'),
            ('MANAGER', 'gst.reconcile'),
            ('MANAGER', 'gst.purchase.view'),
            ('INVENTORY', 'gst.hsn.manage'),
            ('INVENTORY', 'gst.purchase.view'),
            ('INVENTORY', 'gst.reports.view');

            INSERT INTO dbo.RolePermissions (RoleId, PermissionId, IsAllowed)
            SELECT r.Id, p.Id, 1
            FROM @RoleGrants grants
            INNER JOIN dbo.Roles r ON r.Code = grants.RoleCode
            INNER JOIN dbo.Permissions p ON p.Code = grants.PermissionCode
            WHERE NOT EXISTS (
                SELECT 1
                FROM dbo.RolePermissions existing
                WHERE existing.RoleId = r.Id AND existing.PermissionId = p.Id
            );
            """);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
    }
}
