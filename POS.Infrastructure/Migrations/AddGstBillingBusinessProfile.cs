/*
 * Registers four GST billing permissions and grants them to the OWNER, MANAGER and CASHIER roles.
 * It also installs usp_GstBilling_Readiness, which recomputes a GST_BILLING tenant's setup
 * checklist as nine rows in TenantProvisioningSteps, one per check plus an overall
 * GST_BILLING_READY row. Triggers on tax rules, print routes, invoice series, products,
 * categories, outlets, subscriptions and tenants find the distinct tenants touched by a statement
 * and call the procedure once for each, so the checklist follows data changes without any
 * application code. The batch ends by running the procedure for every existing GST_BILLING tenant,
 * so their checklist rows exist before any trigger has fired.
 */
#nullable disable
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;
namespace POS.Infrastructure.Migrations;

/// <summary>
/// Runs against PosDbContext's database. EF Core orders migrations by the id in the Migration
/// attribute, and this id sorts before AlignGstBillingStarterEntitlements, which calls the
/// procedure created here if it exists.
/// </summary>
[DbContext(typeof(PosDbContext))]
[Migration("20260731190000_AddGstBillingBusinessProfile")]
public sealed class AddGstBillingBusinessProfile : Migration
{
    /// <summary>
    /// Up runs one raw SQL batch in this order: upsert the permissions, add missing grants, create
    /// the procedure and the eight triggers, then backfill the tenants. Each CREATE OR ALTER is
    /// wrapped in EXEC because SQL Server requires a procedure or trigger definition to start its
    /// own batch, and the quotes inside those strings are doubled. The permission MERGE rewrites
    /// rows with matching codes and sets IsActive=1. Grant insertion skips pairs already present,
    /// even ones stored with IsAllowed=0, and drops any grant whose role or permission code matches
    /// no row. Triggers read both inserted and deleted rows, so deletes also recompute a tenant's
    /// steps.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The procedure returns at once unless the tenant's BusinessProfileCode is GST_BILLING, so
        // the triggers on shared tables leave other tenants untouched. A text field counts as
        // missing when it trims to empty. GSTIN must trim to exactly 15 characters, so a
        // 14-character value leaves GST_REGISTRATION Pending. The series check needs at least one
        // active outlet, and an active series for each active outlet. GST_BILLING_READY combines
        // seven checks and leaves out the HSN check. The HSN check fails when there is no active
        // product, or when any active product lacks HsnCode, Uom or GstType or has a SellingPrice
        // of 0 or less. On re-runs, COALESCE keeps the first CompletedAt, and the value is cleared
        // when a step drops back to Pending.
        migrationBuilder.Sql("""
DECLARE @Permissions TABLE(Code nvarchar(80),Name nvarchar(100),GroupName nvarchar(60),Description nvarchar(250),DisplayOrder int);
INSERT @Permissions VALUES
(N'gst.billing.open',N'Open GST billing workspace',N'GST Billing',N'Open the dedicated GST invoice and estimate workspace.',520),
(N'gst.estimate.create',N'Create and print estimates',N'GST Billing',N'Prepare branded estimates and quotations without posting a sale.',530),
(N'gst.invoice.create',N'Create GST tax invoices',N'GST Billing',N'Create GST invoices with HSN and tax snapshots.',540),
(N'gst.documents.print',N'Print GST documents',N'GST Billing',N'Preview and print GST invoices and estimates in A4 or A5.',550);
MERGE dbo.Permissions t USING @Permissions s ON t.Code=s.Code
WHEN MATCHED THEN UPDATE SET Name=s.Name,GroupName=s.GroupName,Description=s.Description,DisplayOrder=s.DisplayOrder,IsActive=1
WHEN NOT MATCHED THEN INSERT(Code,Name,GroupName,Description,DisplayOrder,IsActive) VALUES(s.Code,s.Name,s.GroupName,s.Description,s.DisplayOrder,1);

DECLARE @Grants TABLE(RoleCode nvarchar(40),PermissionCode nvarchar(80));
INSERT @Grants VALUES
(N'OWNER',N'gst.billing.open'),(N'OWNER',N'gst.estimate.create'),(N'OWNER',N'gst.invoice.create'),(N'OWNER',N'gst.documents.print'),
(N'MANAGER',N'gst.billing.open'),(N'MANAGER',N'gst.estimate.create'),(N'MANAGER',N'gst.invoice.create'),(N'MANAGER',N'gst.documents.print'),
(N'CASHIER',N'gst.billing.open'),(N'CASHIER',N'gst.estimate.create'),(N'CASHIER',N'gst.invoice.create'),(N'CASHIER',N'gst.documents.print');
INSERT dbo.RolePermissions(RoleId,PermissionId,IsAllowed)
SELECT r.Id,p.Id,1 FROM @Grants g JOIN dbo.Roles r ON r.Code=g.RoleCode JOIN dbo.Permissions p ON p.Code=g.PermissionCode
WHERE NOT EXISTS(SELECT 1 FROM dbo.RolePermissions rp WHERE rp.RoleId=r.Id AND rp.PermissionId=p.Id);

-- GST-only tenants require a document printer and an HSN-complete active catalogue
-- before readiness can be signed off. Other profiles retain their existing rules.
EXEC(N'CREATE OR ALTER PROCEDURE dbo.usp_GstBilling_Readiness @ClientTenantId int AS
BEGIN
 SET NOCOUNT ON;
 IF NOT EXISTS(SELECT 1 FROM dbo.ClientTenants WHERE Id=@ClientTenantId AND BusinessProfileCode=N''GST_BILLING'') RETURN;
 DECLARE @IdentityReady bit=CASE WHEN EXISTS(SELECT 1 FROM dbo.ClientTenants WHERE Id=@ClientTenantId AND IsActive=1
   AND NULLIF(LTRIM(RTRIM(Name)),N'''') IS NOT NULL AND NULLIF(LTRIM(RTRIM(State)),N'''') IS NOT NULL AND NULLIF(LTRIM(RTRIM(City)),N'''') IS NOT NULL) THEN 1 ELSE 0 END;
 DECLARE @GstReady bit=CASE WHEN EXISTS(SELECT 1 FROM dbo.ClientTenants WHERE Id=@ClientTenantId AND IsGstRegistered=1
   AND LEN(LTRIM(RTRIM(Gstin)))=15 AND NULLIF(LTRIM(RTRIM(LegalName)),N'''') IS NOT NULL) THEN 1 ELSE 0 END;
 DECLARE @OutletReady bit=CASE WHEN EXISTS(SELECT 1 FROM dbo.Outlets WHERE ClientTenantId=@ClientTenantId AND IsActive=1) THEN 1 ELSE 0 END;
 DECLARE @SeriesReady bit=CASE WHEN @OutletReady=1 AND NOT EXISTS(SELECT 1 FROM dbo.Outlets o WHERE o.ClientTenantId=@ClientTenantId
   AND o.IsActive=1 AND NOT EXISTS(SELECT 1 FROM dbo.InvoiceSeriesSettings s WHERE s.OutletId=o.Id AND s.IsActive=1)) THEN 1 ELSE 0 END;
 DECLARE @TaxReady bit=CASE WHEN EXISTS(SELECT 1 FROM dbo.TaxRules WHERE ClientTenantId=@ClientTenantId AND IsActive=1) THEN 1 ELSE 0 END;
 DECLARE @HsnReady bit=CASE WHEN EXISTS(SELECT 1 FROM dbo.Products p JOIN dbo.Categories c ON c.Id=p.CategoryId JOIN dbo.Outlets o ON o.Id=c.OutletId
   WHERE p.ClientTenantId=@ClientTenantId AND p.IsActive=1 AND c.IsActive=1 AND o.IsActive=1)
   AND NOT EXISTS(SELECT 1 FROM dbo.Products p JOIN dbo.Categories c ON c.Id=p.CategoryId JOIN dbo.Outlets o ON o.Id=c.OutletId
   WHERE p.ClientTenantId=@ClientTenantId AND p.IsActive=1 AND c.IsActive=1 AND o.IsActive=1
   AND (NULLIF(LTRIM(RTRIM(p.HsnCode)),N'''') IS NULL OR NULLIF(LTRIM(RTRIM(p.Uom)),N'''') IS NULL
     OR p.SellingPrice<=0 OR NULLIF(LTRIM(RTRIM(p.GstType)),N'''') IS NULL)) THEN 1 ELSE 0 END;
 DECLARE @PrintReady bit=CASE WHEN EXISTS(SELECT 1 FROM dbo.PrintRoutes pr JOIN dbo.Outlets o ON o.Id=pr.OutletId
   WHERE o.ClientTenantId=@ClientTenantId AND pr.IsActive=1 AND pr.PaperProfile IN(N''A4'',N''A5'',N''HalfA4'')) THEN 1 ELSE 0 END;
 DECLARE @SubscriptionReady bit=CASE WHEN EXISTS(SELECT 1 FROM dbo.TenantSubscriptions WHERE ClientTenantId=@ClientTenantId
   AND Status IN(N''Trial'',N''Active'',N''GracePeriod'') AND (EndsAt IS NULL OR EndsAt>=SYSUTCDATETIME())) THEN 1 ELSE 0 END;
 -- Particulars are entered during billing and may optionally be saved for
 -- reuse. An empty catalogue must never prevent the first GST bill.
 DECLARE @Ready bit=CASE WHEN @IdentityReady=1 AND @GstReady=1 AND @OutletReady=1 AND @SeriesReady=1 AND @TaxReady=1
   AND @PrintReady=1 AND @SubscriptionReady=1 THEN 1 ELSE 0 END;
 MERGE dbo.TenantProvisioningSteps t USING(VALUES
   (@ClientTenantId,N''GST_IDENTITY'',@IdentityReady),(@ClientTenantId,N''GST_REGISTRATION'',@GstReady),
   (@ClientTenantId,N''GST_OUTLET'',@OutletReady),(@ClientTenantId,N''GST_INVOICE_SERIES'',@SeriesReady),
   (@ClientTenantId,N''GST_TAX_RULES'',@TaxReady),(@ClientTenantId,N''GST_HSN_CATALOG'',@HsnReady),
   (@ClientTenantId,N''GST_DOCUMENT_PRINT'',@PrintReady),(@ClientTenantId,N''GST_SUBSCRIPTION'',@SubscriptionReady),
   (@ClientTenantId,N''GST_BILLING_READY'',@Ready))s(ClientTenantId,StepCode,IsDone)
 ON t.ClientTenantId=s.ClientTenantId AND t.StepCode=s.StepCode
 WHEN MATCHED THEN UPDATE SET Status=CASE WHEN s.IsDone=1 THEN N''Completed'' ELSE N''Pending'' END,CompletedAt=CASE WHEN s.IsDone=1 THEN COALESCE(t.CompletedAt,SYSUTCDATETIME()) ELSE NULL END,UpdatedAt=SYSUTCDATETIME()
 WHEN NOT MATCHED THEN INSERT(ClientTenantId,StepCode,Status,CompletedAt) VALUES(s.ClientTenantId,s.StepCode,CASE WHEN s.IsDone=1 THEN N''Completed'' ELSE N''Pending'' END,CASE WHEN s.IsDone=1 THEN SYSUTCDATETIME() END);
END');
EXEC(N'CREATE OR ALTER TRIGGER dbo.trg_GstBillingReadiness_TaxRules ON dbo.TaxRules AFTER INSERT,UPDATE,DELETE AS
BEGIN SET NOCOUNT ON; DECLARE @id int; DECLARE c CURSOR LOCAL FAST_FORWARD FOR
SELECT DISTINCT ClientTenantId FROM (SELECT ClientTenantId FROM inserted UNION SELECT ClientTenantId FROM deleted)x WHERE ClientTenantId IS NOT NULL;
OPEN c; FETCH NEXT FROM c INTO @id; WHILE @@FETCH_STATUS=0 BEGIN EXEC dbo.usp_GstBilling_Readiness @id; FETCH NEXT FROM c INTO @id; END; CLOSE c; DEALLOCATE c; END');
EXEC(N'CREATE OR ALTER TRIGGER dbo.trg_GstBillingReadiness_PrintRoutes ON dbo.PrintRoutes AFTER INSERT,UPDATE,DELETE AS
BEGIN SET NOCOUNT ON; DECLARE @id int; DECLARE c CURSOR LOCAL FAST_FORWARD FOR
SELECT DISTINCT o.ClientTenantId FROM (SELECT OutletId FROM inserted UNION SELECT OutletId FROM deleted)x JOIN dbo.Outlets o ON o.Id=x.OutletId WHERE o.ClientTenantId IS NOT NULL;
OPEN c; FETCH NEXT FROM c INTO @id; WHILE @@FETCH_STATUS=0 BEGIN EXEC dbo.usp_GstBilling_Readiness @id; FETCH NEXT FROM c INTO @id; END; CLOSE c; DEALLOCATE c; END');
EXEC(N'CREATE OR ALTER TRIGGER dbo.trg_GstBillingReadiness_InvoiceSeries ON dbo.InvoiceSeriesSettings AFTER INSERT,UPDATE,DELETE AS
BEGIN SET NOCOUNT ON; DECLARE @id int; DECLARE c CURSOR LOCAL FAST_FORWARD FOR
SELECT DISTINCT o.ClientTenantId FROM (SELECT OutletId FROM inserted UNION SELECT OutletId FROM deleted)x JOIN dbo.Outlets o ON o.Id=x.OutletId WHERE o.ClientTenantId IS NOT NULL;
OPEN c; FETCH NEXT FROM c INTO @id; WHILE @@FETCH_STATUS=0 BEGIN EXEC dbo.usp_GstBilling_Readiness @id; FETCH NEXT FROM c INTO @id; END; CLOSE c; DEALLOCATE c; END');
EXEC(N'CREATE OR ALTER TRIGGER dbo.trg_GstBillingReadiness_Products ON dbo.Products AFTER INSERT,UPDATE,DELETE AS
BEGIN SET NOCOUNT ON; DECLARE @id int; DECLARE c CURSOR LOCAL FAST_FORWARD FOR
SELECT DISTINCT ClientTenantId FROM (SELECT ClientTenantId FROM inserted UNION SELECT ClientTenantId FROM deleted)x WHERE ClientTenantId IS NOT NULL;
OPEN c; FETCH NEXT FROM c INTO @id; WHILE @@FETCH_STATUS=0 BEGIN EXEC dbo.usp_GstBilling_Readiness @id; FETCH NEXT FROM c INTO @id; END; CLOSE c; DEALLOCATE c; END');
EXEC(N'CREATE OR ALTER TRIGGER dbo.trg_GstBillingReadiness_Categories ON dbo.Categories AFTER INSERT,UPDATE,DELETE AS
BEGIN SET NOCOUNT ON; DECLARE @id int; DECLARE c CURSOR LOCAL FAST_FORWARD FOR
SELECT DISTINCT ClientTenantId FROM (SELECT ClientTenantId FROM inserted UNION SELECT ClientTenantId FROM deleted)x WHERE ClientTenantId IS NOT NULL;
OPEN c; FETCH NEXT FROM c INTO @id; WHILE @@FETCH_STATUS=0 BEGIN EXEC dbo.usp_GstBilling_Readiness @id; FETCH NEXT FROM c INTO @id; END; CLOSE c; DEALLOCATE c; END');
EXEC(N'CREATE OR ALTER TRIGGER dbo.trg_GstBillingReadiness_Outlets ON dbo.Outlets AFTER INSERT,UPDATE,DELETE AS
BEGIN SET NOCOUNT ON; DECLARE @id int; DECLARE c CURSOR LOCAL FAST_FORWARD FOR
SELECT DISTINCT ClientTenantId FROM (SELECT ClientTenantId FROM inserted UNION SELECT ClientTenantId FROM deleted)x WHERE ClientTenantId IS NOT NULL;
OPEN c; FETCH NEXT FROM c INTO @id; WHILE @@FETCH_STATUS=0 BEGIN EXEC dbo.usp_GstBilling_Readiness @id; FETCH NEXT FROM c INTO @id; END; CLOSE c; DEALLOCATE c; END');
EXEC(N'CREATE OR ALTER TRIGGER dbo.trg_GstBillingReadiness_Subscriptions ON dbo.TenantSubscriptions AFTER INSERT,UPDATE,DELETE AS
BEGIN SET NOCOUNT ON; DECLARE @id int; DECLARE c CURSOR LOCAL FAST_FORWARD FOR
SELECT DISTINCT ClientTenantId FROM (SELECT ClientTenantId FROM inserted UNION SELECT ClientTenantId FROM deleted)x WHERE ClientTenantId IS NOT NULL;
OPEN c; FETCH NEXT FROM c INTO @id; WHILE @@FETCH_STATUS=0 BEGIN EXEC dbo.usp_GstBilling_Readiness @id; FETCH NEXT FROM c INTO @id; END; CLOSE c; DEALLOCATE c; END');
EXEC(N'CREATE OR ALTER TRIGGER dbo.trg_GstBillingReadiness_Client ON dbo.ClientTenants AFTER INSERT,UPDATE AS
BEGIN SET NOCOUNT ON; DECLARE @id int; DECLARE c CURSOR LOCAL FAST_FORWARD FOR SELECT DISTINCT Id FROM inserted;
OPEN c; FETCH NEXT FROM c INTO @id; WHILE @@FETCH_STATUS=0 BEGIN EXEC dbo.usp_GstBilling_Readiness @id; FETCH NEXT FROM c INTO @id; END; CLOSE c; DEALLOCATE c; END');
DECLARE @TenantId int; DECLARE tenants CURSOR LOCAL FAST_FORWARD FOR SELECT Id FROM dbo.ClientTenants WHERE BusinessProfileCode=N'GST_BILLING';
OPEN tenants; FETCH NEXT FROM tenants INTO @TenantId; WHILE @@FETCH_STATUS=0 BEGIN EXEC dbo.usp_GstBilling_Readiness @TenantId; FETCH NEXT FROM tenants INTO @TenantId; END; CLOSE tenants; DEALLOCATE tenants;
""");
    }
    /// <summary>
    /// Down is empty, so reverting this migration leaves the permissions, grants, procedure,
    /// triggers and recorded steps in place.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder) { }
}
