/*
 * Makes the NAV_ACCOUNTS feature and the accounts permissions available again across all plans,
 * tenants and the OWNER and MANAGER roles, then calls a finance procedure once per tenant, all in
 * one SQL batch run by Up. Each change inserts any missing rows and then updates all matching
 * rows. A rerun therefore adds no duplicates, and any row that was switched off is switched back
 * on.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260829120000_RestoreAccountsWorkspaceEntitlement")]
public sealed class RestoreAccountsWorkspaceEntitlement : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // XACT_ABORT ON makes any runtime error abort the batch, and the session context key
        // IsSuperAdmin is set to 1 before the data changes. The MERGE upserts the feature
        // definition as non-core and active. OWNER receives every permission whose code starts
        // with 'accounts.', while MANAGER receives only accounts.view. The last step walks
        // ClientTenants in Id order and executes dbo.usp_Finance_EnsureTenantAccounts for each
        // tenant id.
        migrationBuilder.Sql("""
SET XACT_ABORT ON;
EXEC sys.sp_set_session_context @key=N'IsSuperAdmin', @value=1;

MERGE dbo.FeatureDefinitions AS target
USING (VALUES(N'NAV_ACCOUNTS',N'Page · Accounts',N'Ledgers, receivables, reconciliation and accounting governance.')) source(Code,Name,Description)
ON target.Code=source.Code
WHEN MATCHED THEN UPDATE SET Name=source.Name,Description=source.Description,IsCore=0,IsActive=1
WHEN NOT MATCHED THEN INSERT(Code,Name,Description,IsCore,IsActive) VALUES(source.Code,source.Name,source.Description,0,1);

INSERT dbo.SubscriptionPlanFeatures(PlanCode,FeatureCode,IsIncluded)
SELECT p.Code,N'NAV_ACCOUNTS',1
FROM dbo.SubscriptionPlans p
WHERE NOT EXISTS(
    SELECT 1 FROM dbo.SubscriptionPlanFeatures f
    WHERE f.PlanCode=p.Code AND f.FeatureCode=N'NAV_ACCOUNTS'
);

UPDATE dbo.SubscriptionPlanFeatures SET IsIncluded=1 WHERE FeatureCode=N'NAV_ACCOUNTS';

INSERT dbo.TenantFeatures(ClientTenantId,FeatureCode,IsEnabled)
SELECT c.Id,N'NAV_ACCOUNTS',1
FROM dbo.ClientTenants c
WHERE NOT EXISTS(
    SELECT 1 FROM dbo.TenantFeatures f
    WHERE f.ClientTenantId=c.Id AND f.FeatureCode=N'NAV_ACCOUNTS'
);

UPDATE dbo.TenantFeatures SET IsEnabled=1 WHERE FeatureCode=N'NAV_ACCOUNTS';

INSERT dbo.RolePermissions(RoleId,PermissionId,IsAllowed)
SELECT r.Id,p.Id,1
FROM dbo.Roles r
CROSS JOIN dbo.Permissions p
WHERE r.Code=N'OWNER' AND p.Code LIKE N'accounts.%'
AND NOT EXISTS(
    SELECT 1 FROM dbo.RolePermissions rp
    WHERE rp.RoleId=r.Id AND rp.PermissionId=p.Id
);

UPDATE rp SET IsAllowed=1
FROM dbo.RolePermissions rp
JOIN dbo.Roles r ON r.Id=rp.RoleId AND r.Code=N'OWNER'
JOIN dbo.Permissions p ON p.Id=rp.PermissionId AND p.Code LIKE N'accounts.%';

INSERT dbo.RolePermissions(RoleId,PermissionId,IsAllowed)
SELECT r.Id,p.Id,1
FROM dbo.Roles r
CROSS JOIN dbo.Permissions p
WHERE r.Code=N'MANAGER' AND p.Code=N'accounts.view'
AND NOT EXISTS(
    SELECT 1 FROM dbo.RolePermissions rp
    WHERE rp.RoleId=r.Id AND rp.PermissionId=p.Id
);

UPDATE rp SET IsAllowed=1
FROM dbo.RolePermissions rp
JOIN dbo.Roles r ON r.Id=rp.RoleId AND r.Code=N'MANAGER'
JOIN dbo.Permissions p ON p.Id=rp.PermissionId AND p.Code=N'accounts.view';

DECLARE @TenantId int;
DECLARE tenants CURSOR LOCAL FAST_FORWARD FOR SELECT Id FROM dbo.ClientTenants ORDER BY Id;
OPEN tenants; FETCH NEXT FROM tenants INTO @TenantId;
WHILE @@FETCH_STATUS=0
BEGIN
    EXEC dbo.usp_Finance_EnsureTenantAccounts @TenantId;
    FETCH NEXT FROM tenants INTO @TenantId;
END
CLOSE tenants; DEALLOCATE tenants;
""");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
    }
}
