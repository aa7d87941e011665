/*
 * Turns on the NAV_ACCOUNTS feature for every subscription plan and tenant, grants account
 * permissions to the OWNER and MANAGER roles, and then calls usp_Finance_EnsureTenantAccounts once
 * for each tenant; Down withdraws only the feature rows.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

namespace POS.Infrastructure.Migrations;

/// <summary>
/// EF Core applies migrations in order of their IDs, and this ID sorts after
/// AddStructuredFinancialOperations, so the accounts.% grant below also picks up the four
/// permissions that migration adds.
/// </summary>
[DbContext(typeof(PosDbContext))]
[Migration("20260807130000_PromoteAccountsWorkspace")]
public sealed class PromoteAccountsWorkspace : Migration
{
    /// <summary>
    /// Each insert is guarded by NOT EXISTS and the feature row uses MERGE, so running Up on a
    /// database that already has these rows adds no duplicates.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // OWNER receives every permission whose code starts with "accounts." at run time, while
        // MANAGER receives only accounts.view. The cursor reads tenants in Id order and makes one
        // procedure call per tenant. With XACT_ABORT on, an error in any call ends the batch and
        // rolls back the open transaction.
        migrationBuilder.Sql(@"SET XACT_ABORT ON;
EXEC sys.sp_set_session_context @key=N'IsSuperAdmin', @value=1;

MERGE dbo.FeatureDefinitions AS target
USING (VALUES(N'NAV_ACCOUNTS',N'Page · Accounts',N'Root financial command centre, ledgers, reconciliation and governance.')) source(Code,Name,Description)
ON target.Code=source.Code
WHEN MATCHED THEN UPDATE SET Name=source.Name,Description=source.Description,IsCore=0,IsActive=1
WHEN NOT MATCHED THEN INSERT(Code,Name,Description,IsCore,IsActive) VALUES(source.Code,source.Name,source.Description,0,1);

INSERT dbo.SubscriptionPlanFeatures(PlanCode,FeatureCode,IsIncluded)
SELECT p.Code,N'NAV_ACCOUNTS',1 FROM dbo.SubscriptionPlans p
WHERE NOT EXISTS(SELECT 1 FROM dbo.SubscriptionPlanFeatures x WHERE x.PlanCode=p.Code AND x.FeatureCode=N'NAV_ACCOUNTS');

INSERT dbo.TenantFeatures(ClientTenantId,FeatureCode,IsEnabled)
SELECT c.Id,N'NAV_ACCOUNTS',1 FROM dbo.ClientTenants c
WHERE NOT EXISTS(SELECT 1 FROM dbo.TenantFeatures x WHERE x.ClientTenantId=c.Id AND x.FeatureCode=N'NAV_ACCOUNTS');

INSERT dbo.RolePermissions(RoleId,PermissionId,IsAllowed)
SELECT r.Id,p.Id,1 FROM dbo.Roles r CROSS JOIN dbo.Permissions p
WHERE r.Code=N'OWNER' AND p.Code LIKE N'accounts.%'
AND NOT EXISTS(SELECT 1 FROM dbo.RolePermissions x WHERE x.RoleId=r.Id AND x.PermissionId=p.Id);

INSERT dbo.RolePermissions(RoleId,PermissionId,IsAllowed)
SELECT r.Id,p.Id,1 FROM dbo.Roles r CROSS JOIN dbo.Permissions p
WHERE r.Code=N'MANAGER' AND p.Code=N'accounts.view'
AND NOT EXISTS(SELECT 1 FROM dbo.RolePermissions x WHERE x.RoleId=r.Id AND x.PermissionId=p.Id);

DECLARE @TenantId int;
DECLARE tenants CURSOR LOCAL FAST_FORWARD FOR SELECT Id FROM dbo.ClientTenants ORDER BY Id;
OPEN tenants; FETCH NEXT FROM tenants INTO @TenantId;
WHILE @@FETCH_STATUS=0
BEGIN
 EXEC dbo.usp_Finance_EnsureTenantAccounts @TenantId;
 FETCH NEXT FROM tenants INTO @TenantId;
END
CLOSE tenants; DEALLOCATE tenants;");
    }

    /// <summary>
    /// Down leaves the role grants and any accounts created by the tenant loop in place.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // IsSuperAdmin is set only around the TenantFeatures delete and is cleared to NULL before
        // the plan and definition deletes. The tenant and plan rows are deleted before the
        // FeatureDefinitions row they name.
        migrationBuilder.Sql(@"EXEC sys.sp_set_session_context @key=N'IsSuperAdmin', @value=1;
DELETE FROM dbo.TenantFeatures WHERE FeatureCode=N'NAV_ACCOUNTS';
EXEC sys.sp_set_session_context @key=N'IsSuperAdmin', @value=NULL;
DELETE FROM dbo.SubscriptionPlanFeatures WHERE FeatureCode=N'NAV_ACCOUNTS';
DELETE FROM dbo.FeatureDefinitions WHERE Code=N'NAV_ACCOUNTS';");
    }
}
