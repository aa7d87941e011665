/*
 * Installs a stored procedure that recomputes one tenant's setup checklist from its current data,
 * then runs it once for every existing tenant through a local cursor. For one tenant id, the
 * procedure derives a done flag for each step and upserts one TenantProvisioningSteps row per step
 * plus a READY row. It then sets the tenant's ProvisioningStatus from those same flags. A null
 * tenant id makes it return without touching anything. Because it derives everything from live
 * rows and overwrites the step rows, later calls for a tenant bring its checklist back in line
 * with its data.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using POS.Infrastructure.Data;

#nullable disable
namespace POS.Infrastructure.Migrations;

/// <summary>
/// Core steps are IDENTITY (code, name, country, state and city all non-blank) and GST (a default
/// registration with a name, either not GST-registered or with a 15-character Gstin). The others
/// are OWNER (an active OWNER or OWNER_ADMIN user), SUBSCRIPTION (a Trial, Active or GracePeriod
/// subscription not yet ended), OUTLET, SERIES (at least one active outlet, each with an active
/// series row) and CATALOG. A feature step is done when its feature is off or its data exists.
/// MULTI_OUTLET needs two or more active outlets. FOOD_CATALOG also applies to restaurant and
/// bakery profiles.
/// </summary>
[DbContext(typeof(PosDbContext))] [Migration("20260719234500_ProfileAwareReadiness")]
public sealed class ProfileAwareReadiness : Migration
{
 /// <summary>
 /// The session key IsSuperAdmin is set to 1 on the connection before the procedure is created and
 /// the loop runs. The procedure text goes through EXEC because CREATE PROCEDURE must open its own
 /// batch, so quotes inside it are doubled. MODULES needs BILLING and INVENTORY enabled and every
 /// feature step done. READY needs the eight core steps, MODULES included. A step turning Completed
 /// keeps any earlier CompletedAt, and turning back to Pending clears it. Status precedence:
 /// Blocked without a live subscription, then Ready, then Configuring if identity, owner or outlet
 /// exists, else PendingSetup.
 /// </summary>
 protected override void Up(MigrationBuilder migrationBuilder)=>migrationBuilder.Sql("""
EXEC sys.sp_set_session_context @key=N'IsSuperAdmin',@value=1;
EXEC(N'CREATE OR ALTER PROCEDURE dbo.usp_TenantProvisioning_Refresh @ClientTenantId int AS
BEGIN
 SET NOCOUNT ON; IF @ClientTenantId IS NULL RETURN;
 DECLARE @Profile nvarchar(40)=(SELECT BusinessProfileCode FROM dbo.ClientTenants WHERE Id=@ClientTenantId);
 DECLARE @HasIdentity bit=CASE WHEN EXISTS(SELECT 1 FROM dbo.ClientTenants WHERE Id=@ClientTenantId AND NULLIF(LTRIM(RTRIM(Code)),N'''') IS NOT NULL AND NULLIF(LTRIM(RTRIM(Name)),N'''') IS NOT NULL AND NULLIF(LTRIM(RTRIM(Country)),N'''') IS NOT NULL AND NULLIF(LTRIM(RTRIM(State)),N'''') IS NOT NULL AND NULLIF(LTRIM(RTRIM(City)),N'''') IS NOT NULL) THEN 1 ELSE 0 END;
 DECLARE @HasGstChoice bit=CASE WHEN EXISTS(SELECT 1 FROM dbo.TaxRegistrations WHERE ClientTenantId=@ClientTenantId AND IsDefault=1 AND NULLIF(LTRIM(RTRIM(RegistrationName)),N'''') IS NOT NULL AND (IsGstRegistered=0 OR LEN(LTRIM(RTRIM(Gstin)))=15)) THEN 1 ELSE 0 END;
 DECLARE @HasOwner bit=CASE WHEN EXISTS(SELECT 1 FROM dbo.AuthUsers WHERE ClientTenantId=@ClientTenantId AND RoleCode IN(N''OWNER'',N''OWNER_ADMIN'') AND IsActive=1) THEN 1 ELSE 0 END;
 DECLARE @HasModules bit=CASE WHEN EXISTS(SELECT 1 FROM dbo.TenantFeatures WHERE ClientTenantId=@ClientTenantId AND FeatureCode=N''BILLING'' AND IsEnabled=1) AND EXISTS(SELECT 1 FROM dbo.TenantFeatures WHERE ClientTenantId=@ClientTenantId AND FeatureCode=N''INVENTORY'' AND IsEnabled=1) THEN 1 ELSE 0 END;
 DECLARE @HasSubscription bit=CASE WHEN EXISTS(SELECT 1 FROM dbo.TenantSubscriptions WHERE ClientTenantId=@ClientTenantId AND Status IN(N''Trial'',N''Active'',N''GracePeriod'') AND (EndsAt IS NULL OR EndsAt>=SYSUTCDATETIME())) THEN 1 ELSE 0 END;
 DECLARE @HasOutlet bit=CASE WHEN EXISTS(SELECT 1 FROM dbo.Outlets WHERE ClientTenantId=@ClientTenantId AND IsActive=1) THEN 1 ELSE 0 END;
 DECLARE @HasSeries bit=CASE WHEN @HasOutlet=1 AND NOT EXISTS(SELECT 1 FROM dbo.Outlets o WHERE o.ClientTenantId=@ClientTenantId AND o.IsActive=1 AND NOT EXISTS(SELECT 1 FROM dbo.InvoiceSeriesSettings s WHERE s.OutletId=o.Id AND s.IsActive=1)) THEN 1 ELSE 0 END;
 DECLARE @HasCatalog bit=CASE WHEN EXISTS(SELECT 1 FROM dbo.Products WHERE ClientTenantId=@ClientTenantId AND IsActive=1) THEN 1 ELSE 0 END;
 DECLARE @NeedsFood bit=CASE WHEN @Profile IN(N''RESTAURANT_CAFE'',N''BAKERY'') OR EXISTS(SELECT 1 FROM dbo.TenantFeatures WHERE ClientTenantId=@ClientTenantId AND FeatureCode IN(N''TABLES_KOT'',N''KITCHEN'') AND IsEnabled=1) THEN 1 ELSE 0 END;
 DECLARE @FoodReady bit=CASE WHEN @NeedsFood=0 OR EXISTS(SELECT 1 FROM dbo.Menus m JOIN dbo.Outlets o ON o.Id=m.OutletId WHERE o.ClientTenantId=@ClientTenantId AND o.IsActive=1 AND m.IsActive=1 AND EXISTS(SELECT 1 FROM dbo.MenuProducts mp WHERE mp.MenuId=m.Id)) THEN 1 ELSE 0 END;
 DECLARE @TablesReady bit=CASE WHEN NOT EXISTS(SELECT 1 FROM dbo.TenantFeatures WHERE ClientTenantId=@ClientTenantId AND FeatureCode=N''TABLES_KOT'' AND IsEnabled=1) OR EXISTS(SELECT 1 FROM dbo.DiningTables t JOIN dbo.Outlets o ON o.Id=t.OutletId WHERE o.ClientTenantId=@ClientTenantId AND t.IsActive=1) THEN 1 ELSE 0 END;
 DECLARE @VariantsReady bit=CASE WHEN NOT EXISTS(SELECT 1 FROM dbo.TenantFeatures WHERE ClientTenantId=@ClientTenantId AND FeatureCode=N''PRODUCT_VARIANTS'' AND IsEnabled=1) OR EXISTS(SELECT 1 FROM dbo.Products p JOIN dbo.ProductVariants v ON v.ProductId=p.Id WHERE p.ClientTenantId=@ClientTenantId AND p.IsActive=1 AND v.IsActive=1) THEN 1 ELSE 0 END;
 DECLARE @SerialReady bit=CASE WHEN NOT EXISTS(SELECT 1 FROM dbo.TenantFeatures WHERE ClientTenantId=@ClientTenantId AND FeatureCode=N''SERIAL_IMEI'' AND IsEnabled=1) OR EXISTS(SELECT 1 FROM dbo.Products WHERE ClientTenantId=@ClientTenantId AND IsActive=1 AND TrackingMode=N''Serial'') THEN 1 ELSE 0 END;
 DECLARE @BatchReady bit=CASE WHEN NOT EXISTS(SELECT 1 FROM dbo.TenantFeatures WHERE ClientTenantId=@ClientTenantId AND FeatureCode=N''BATCH_EXPIRY'' AND IsEnabled=1) OR EXISTS(SELECT 1 FROM dbo.Products WHERE ClientTenantId=@ClientTenantId AND IsActive=1 AND TrackingMode=N''Batch'') THEN 1 ELSE 0 END;
 DECLARE @KitchenReady bit=CASE WHEN NOT EXISTS(SELECT 1 FROM dbo.TenantFeatures WHERE ClientTenantId=@ClientTenantId AND FeatureCode=N''KITCHEN'' AND IsEnabled=1) OR EXISTS(SELECT 1 FROM dbo.Products WHERE ClientTenantId=@ClientTenantId AND IsActive=1 AND NULLIF(LTRIM(RTRIM(KitchenDepartment)),N'''') IS NOT NULL) THEN 1 ELSE 0 END;
 DECLARE @PrintReady bit=CASE WHEN NOT EXISTS(SELECT 1 FROM dbo.TenantFeatures WHERE ClientTenantId=@ClientTenantId AND FeatureCode=N''PRINT_BRIDGE'' AND IsEnabled=1) OR EXISTS(SELECT 1 FROM dbo.PrintRoutes pr JOIN dbo.Outlets o ON o.Id=pr.OutletId WHERE o.ClientTenantId=@ClientTenantId AND pr.IsActive=1) THEN 1 ELSE 0 END;
 DECLARE @MultiOutletReady bit=CASE WHEN NOT EXISTS(SELECT 1 FROM dbo.TenantFeatures WHERE ClientTenantId=@ClientTenantId AND FeatureCode=N''MULTI_OUTLET'' AND IsEnabled=1) OR (SELECT COUNT(*) FROM dbo.Outlets WHERE ClientTenantId=@ClientTenantId AND IsActive=1)>=2 THEN 1 ELSE 0 END;
 DECLARE @ModulesReady bit=CASE WHEN @HasModules=1 AND @FoodReady=1 AND @TablesReady=1 AND @VariantsReady=1 AND @SerialReady=1 AND @BatchReady=1 AND @KitchenReady=1 AND @PrintReady=1 AND @MultiOutletReady=1 THEN 1 ELSE 0 END;
 MERGE dbo.TenantProvisioningSteps t USING(VALUES(@ClientTenantId,N''IDENTITY'',@HasIdentity),(@ClientTenantId,N''GST'',@HasGstChoice),(@ClientTenantId,N''OWNER'',@HasOwner),(@ClientTenantId,N''MODULES'',@ModulesReady),(@ClientTenantId,N''SUBSCRIPTION'',@HasSubscription),(@ClientTenantId,N''OUTLET'',@HasOutlet),(@ClientTenantId,N''SERIES'',@HasSeries),(@ClientTenantId,N''CATALOG'',@HasCatalog),(@ClientTenantId,N''FOOD_CATALOG'',@FoodReady),(@ClientTenantId,N''TABLES_KOT'',@TablesReady),(@ClientTenantId,N''PRODUCT_VARIANTS'',@VariantsReady),(@ClientTenantId,N''SERIAL_IMEI'',@SerialReady),(@ClientTenantId,N''BATCH_EXPIRY'',@BatchReady),(@ClientTenantId,N''KITCHEN'',@KitchenReady),(@ClientTenantId,N''PRINT_BRIDGE'',@PrintReady),(@ClientTenantId,N''MULTI_OUTLET'',@MultiOutletReady)) s(ClientTenantId,StepCode,IsDone) ON t.ClientTenantId=s.ClientTenantId AND t.StepCode=s.StepCode WHEN MATCHED THEN UPDATE SET Status=CASE WHEN s.IsDone=1 THEN N''Completed'' ELSE N''Pending'' END,CompletedAt=CASE WHEN s.IsDone=1 THEN COALESCE(t.CompletedAt,SYSUTCDATETIME()) ELSE NULL END,UpdatedAt=SYSUTCDATETIME() WHEN NOT MATCHED THEN INSERT(ClientTenantId,StepCode,Status,CompletedAt) VALUES(s.ClientTenantId,s.StepCode,CASE WHEN s.IsDone=1 THEN N''Completed'' ELSE N''Pending'' END,CASE WHEN s.IsDone=1 THEN SYSUTCDATETIME() ELSE NULL END);
 DECLARE @Ready bit=CASE WHEN @HasIdentity=1 AND @HasGstChoice=1 AND @HasOwner=1 AND @ModulesReady=1 AND @HasSubscription=1 AND @HasOutlet=1 AND @HasSeries=1 AND @HasCatalog=1 THEN 1 ELSE 0 END;
 MERGE dbo.TenantProvisioningSteps t USING(SELECT @ClientTenantId ClientTenantId,N''READY'' StepCode,@Ready IsDone)s ON t.ClientTenantId=s.ClientTenantId AND t.StepCode=s.StepCode WHEN MATCHED THEN UPDATE SET Status=CASE WHEN s.IsDone=1 THEN N''Completed'' ELSE N''Pending'' END,CompletedAt=CASE WHEN s.IsDone=1 THEN COALESCE(t.CompletedAt,SYSUTCDATETIME()) ELSE NULL END,UpdatedAt=SYSUTCDATETIME() WHEN NOT MATCHED THEN INSERT(ClientTenantId,StepCode,Status,CompletedAt)VALUES(s.ClientTenantId,s.StepCode,CASE WHEN s.IsDone=1 THEN N''Completed'' ELSE N''Pending'' END,CASE WHEN s.IsDone=1 THEN SYSUTCDATETIME() ELSE NULL END);
 UPDATE dbo.ClientTenants SET ProvisioningStatus=CASE WHEN @HasSubscription=0 THEN N''Blocked'' WHEN @Ready=1 THEN N''Ready'' WHEN @HasIdentity=1 OR @HasOwner=1 OR @HasOutlet=1 THEN N''Configuring'' ELSE N''PendingSetup'' END,UpdatedAt=SYSUTCDATETIME() WHERE Id=@ClientTenantId;
END');
DECLARE @id int; DECLARE c CURSOR LOCAL FAST_FORWARD FOR SELECT Id FROM dbo.ClientTenants; OPEN c; FETCH NEXT FROM c INTO @id; WHILE @@FETCH_STATUS=0 BEGIN EXEC dbo.usp_TenantProvisioning_Refresh @id; FETCH NEXT FROM c INTO @id; END; CLOSE c; DEALLOCATE c;
""");
 /// <summary>
 /// Down is empty, so reverting this migration leaves the procedure in place, along with every step
 /// row and tenant status it wrote. Running Up again replaces the procedure through CREATE OR
 /// ALTER. Its MERGE statements update the existing step rows for each tenant and step code instead
 /// of adding new ones. The only differences are refreshed UpdatedAt values and whatever the
 /// tenant's data now says.
 /// </summary>
 protected override void Down(MigrationBuilder migrationBuilder)
 {
 }
}
