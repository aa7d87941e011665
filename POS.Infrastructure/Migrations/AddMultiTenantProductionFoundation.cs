/*
 * Schema migration that moves the point-of-sale database to a per-tenant model. Up adds profile,
 * provisioning and subscription columns to ClientTenants, creates lookup and tenant-owned tables,
 * and seeds defaults for tenants that already exist. It also rescopes document-number indexes to
 * tenant and outlet, and installs a refresh procedure plus triggers that keep each tenant's
 * provisioning steps current. It finishes by putting the new tenant tables under a row-level
 * security policy keyed on the session's ClientTenantId. Down removes the policy, the triggers,
 * the procedure and the created tables. Most steps are guarded by existence checks, MERGE or NOT
 * EXISTS, so a partially applied run can be repeated.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace POS.Infrastructure.Migrations;

/// <summary>
/// Binds the migration to PosDbContext and gives it the id string that Entity Framework stores in
/// its migrations history and sorts by when deciding which migrations are pending.
/// </summary>
[DbContext(typeof(Data.PosDbContext))]
[Migration("20260719120000_AddMultiTenantProductionFoundation")]
public class AddMultiTenantProductionFoundation : Migration
{
    /// <summary>
    /// Runs two SQL batches, and the second depends on statement order. Lookup tables are merged
    /// before tenant rows reference them. LegalEntities come before TaxRegistrations, which come
    /// before OutletTaxRegistrations, since each seed joins the previous table.
    /// usp_TenantProvisioning_Refresh exists before the triggers and the closing cursor call it.
    /// That procedure marks OUTLET, SERIES and CATALOG Completed for an active outlet, an active
    /// invoice series on a tenant outlet, and an active product; READY needs all three, and
    /// COALESCE keeps the first CompletedAt. Example: an outlet but no series leaves SERIES and
    /// READY Pending with ProvisioningStatus Configuring; no outlet gives PendingSetup.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Adds the four tenant columns one at a time, each only when COL_LENGTH reports it absent,
        // so a rerun skips columns that already exist. The NOT NULL columns carry named default
        // constraints, which fill existing tenant rows with GENERAL_RETAIL, PendingSetup and
        // Trial; TrialEndsAt stays NULL. These statements sit in their own Sql call because SQL
        // Server resolves column names when a batch compiles. The next batch reads and updates
        // BusinessProfileCode directly.
        migrationBuilder.Sql("""
IF COL_LENGTH('dbo.ClientTenants', 'BusinessProfileCode') IS NULL
    ALTER TABLE dbo.ClientTenants ADD BusinessProfileCode nvarchar(40) NOT NULL CONSTRAINT DF_ClientTenants_BusinessProfileCode DEFAULT N'GENERAL_RETAIL';
IF COL_LENGTH('dbo.ClientTenants', 'ProvisioningStatus') IS NULL
    ALTER TABLE dbo.ClientTenants ADD ProvisioningStatus nvarchar(30) NOT NULL CONSTRAINT DF_ClientTenants_ProvisioningStatus DEFAULT N'PendingSetup';
IF COL_LENGTH('dbo.ClientTenants', 'SubscriptionStatus') IS NULL
    ALTER TABLE dbo.ClientTenants ADD SubscriptionStatus nvarchar(30) NOT NULL CONSTRAINT DF_ClientTenants_SubscriptionStatus DEFAULT N'Trial';
IF COL_LENGTH('dbo.ClientTenants', 'TrialEndsAt') IS NULL
    ALTER TABLE dbo.ClientTenants ADD TrialEndsAt datetime2 NULL;
""");

        // IsSuperAdmin is set first because fn_TenantAccess admits a row only when its
        // ClientTenantId matches the session's ClientTenantId or that flag is 1. If the policy is
        // already on from an earlier run, the NOT EXISTS checks and inserts here would otherwise
        // reach only matching rows. Each tenant gets a MAIN legal entity and a default
        // registration linked to its unlinked outlets. It also gets a 30-day trial, seven steps
        // with IDENTITY, GST and OWNER Completed, and core plus profile features. Opening stock
        // goes to one outlet, active first then lowest Id, with negatives clamped: outlets 4
        // inactive and 7 active with StockQuantity -3 give 0 at outlet 7.
        migrationBuilder.Sql("""
EXEC sys.sp_set_session_context @key=N'IsSuperAdmin', @value=1;

IF OBJECT_ID('dbo.BusinessProfiles', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.BusinessProfiles
    (
        Code nvarchar(40) NOT NULL CONSTRAINT PK_BusinessProfiles PRIMARY KEY,
        Name nvarchar(100) NOT NULL,
        Description nvarchar(300) NOT NULL CONSTRAINT DF_BusinessProfiles_Description DEFAULT N'',
        IsActive bit NOT NULL CONSTRAINT DF_BusinessProfiles_IsActive DEFAULT 1,
        SortOrder int NOT NULL CONSTRAINT DF_BusinessProfiles_SortOrder DEFAULT 0
    );
END;

MERGE dbo.BusinessProfiles AS target
USING (VALUES
    (N'GENERAL_RETAIL', N'General Retail', N'Billing, GST, purchasing and inventory for general stores.', 10),
    (N'RESTAURANT_CAFE', N'Restaurant / Cafe', N'Tables, KOT, kitchen routing, recipes and counter billing.', 20),
    (N'BAKERY', N'Bakery', N'Batch, expiry, recipes, weighted units and counter billing.', 30),
    (N'GARMENTS', N'Garments / Fashion', N'Size and colour variants with retail inventory.', 40),
    (N'MOBILE_ELECTRONICS', N'Mobile / Electronics', N'Serial and IMEI controlled retail inventory.', 50),
    (N'STATIONERY', N'Stationery', N'Barcode retail, wholesale pricing and stock control.', 60),
    (N'CUSTOM', N'Custom / Multi-domain', N'Choose modules independently for a mixed business.', 100)
) AS source(Code, Name, Description, SortOrder)
ON target.Code = source.Code
WHEN MATCHED THEN UPDATE SET Name=source.Name, Description=source.Description, SortOrder=source.SortOrder, IsActive=1
WHEN NOT MATCHED THEN INSERT(Code, Name, Description, SortOrder) VALUES(source.Code, source.Name, source.Description, source.SortOrder);

IF OBJECT_ID('dbo.FeatureDefinitions', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.FeatureDefinitions
    (
        Code nvarchar(60) NOT NULL CONSTRAINT PK_FeatureDefinitions PRIMARY KEY,
        Name nvarchar(120) NOT NULL,
        Description nvarchar(300) NOT NULL CONSTRAINT DF_FeatureDefinitions_Description DEFAULT N'',
        IsCore bit NOT NULL CONSTRAINT DF_FeatureDefinitions_IsCore DEFAULT 0,
        IsActive bit NOT NULL CONSTRAINT DF_FeatureDefinitions_IsActive DEFAULT 1
    );
END;

MERGE dbo.FeatureDefinitions AS target
USING (VALUES
    (N'BILLING', N'Billing', 1), (N'GST_REPORTS', N'GST Reports', 1),
    (N'INVENTORY', N'Inventory', 1), (N'PURCHASING', N'Purchasing', 1),
    (N'ACCOUNTING', N'Accounts and Expenses', 1), (N'TABLES_KOT', N'Tables and KOT', 0),
    (N'KITCHEN', N'Kitchen Routing', 0), (N'RECIPES_BOM', N'Recipes / BOM', 0),
    (N'BATCH_EXPIRY', N'Batch and Expiry', 0), (N'PRODUCT_VARIANTS', N'Product Variants', 0),
    (N'SERIAL_IMEI', N'Serial / IMEI Tracking', 0), (N'WEIGHTED_UOM', N'Weighted Units', 0),
    (N'MULTI_OUTLET', N'Multi-outlet', 0), (N'PRINT_BRIDGE', N'Local Print Bridge', 0)
) AS source(Code, Name, IsCore)
ON target.Code=source.Code
WHEN MATCHED THEN UPDATE SET Name=source.Name, IsCore=source.IsCore, IsActive=1
WHEN NOT MATCHED THEN INSERT(Code, Name, IsCore) VALUES(source.Code, source.Name, source.IsCore);

UPDATE dbo.ClientTenants
SET BusinessProfileCode = CASE
    WHEN UPPER(Name) LIKE N'%RESTAURANT%' OR UPPER(Name) LIKE N'%RESTAUT%' OR UPPER(Name) LIKE N'%CAFE%' THEN N'RESTAURANT_CAFE'
    WHEN UPPER(Name) LIKE N'%BAKERY%' OR UPPER(Name) LIKE N'%CAKE%' THEN N'BAKERY'
    ELSE BusinessProfileCode END
WHERE BusinessProfileCode=N'GENERAL_RETAIL';

IF OBJECT_ID('dbo.LegalEntities', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.LegalEntities
    (
        Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_LegalEntities PRIMARY KEY,
        ClientTenantId int NOT NULL,
        Code nvarchar(30) NOT NULL,
        LegalName nvarchar(180) NOT NULL,
        Pan nvarchar(10) NOT NULL CONSTRAINT DF_LegalEntities_Pan DEFAULT N'',
        Country nvarchar(80) NOT NULL CONSTRAINT DF_LegalEntities_Country DEFAULT N'India',
        RegisteredAddress nvarchar(500) NOT NULL CONSTRAINT DF_LegalEntities_Address DEFAULT N'',
        IsActive bit NOT NULL CONSTRAINT DF_LegalEntities_IsActive DEFAULT 1,
        CreatedAt datetime2 NOT NULL CONSTRAINT DF_LegalEntities_CreatedAt DEFAULT SYSUTCDATETIME(),
        UpdatedAt datetime2 NULL,
        CONSTRAINT FK_LegalEntities_ClientTenants FOREIGN KEY(ClientTenantId) REFERENCES dbo.ClientTenants(Id)
    );
    CREATE UNIQUE INDEX UX_LegalEntities_Tenant_Code ON dbo.LegalEntities(ClientTenantId, Code);
END;

IF OBJECT_ID('dbo.TaxRegistrations', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.TaxRegistrations
    (
        Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_TaxRegistrations PRIMARY KEY,
        ClientTenantId int NOT NULL,
        LegalEntityId int NOT NULL,
        Gstin nvarchar(15) NOT NULL CONSTRAINT DF_TaxRegistrations_Gstin DEFAULT N'',
        RegistrationName nvarchar(180) NOT NULL,
        State nvarchar(80) NOT NULL,
        StateCode nvarchar(2) NOT NULL CONSTRAINT DF_TaxRegistrations_StateCode DEFAULT N'',
        RegistrationType nvarchar(30) NOT NULL CONSTRAINT DF_TaxRegistrations_Type DEFAULT N'Regular',
        IsGstRegistered bit NOT NULL CONSTRAINT DF_TaxRegistrations_Registered DEFAULT 1,
        IsDefault bit NOT NULL CONSTRAINT DF_TaxRegistrations_Default DEFAULT 0,
        IsActive bit NOT NULL CONSTRAINT DF_TaxRegistrations_Active DEFAULT 1,
        CreatedAt datetime2 NOT NULL CONSTRAINT DF_TaxRegistrations_CreatedAt DEFAULT SYSUTCDATETIME(),
        UpdatedAt datetime2 NULL,
        CONSTRAINT FK_TaxRegistrations_ClientTenants FOREIGN KEY(ClientTenantId) REFERENCES dbo.ClientTenants(Id),
        CONSTRAINT FK_TaxRegistrations_LegalEntities FOREIGN KEY(LegalEntityId) REFERENCES dbo.LegalEntities(Id)
    );
    CREATE UNIQUE INDEX UX_TaxRegistrations_Tenant_Gstin ON dbo.TaxRegistrations(ClientTenantId, Gstin) WHERE Gstin <> N'';
    CREATE INDEX IX_TaxRegistrations_LegalEntity ON dbo.TaxRegistrations(LegalEntityId, IsActive);
END;

IF OBJECT_ID('dbo.OutletTaxRegistrations', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.OutletTaxRegistrations
    (
        OutletId int NOT NULL CONSTRAINT PK_OutletTaxRegistrations PRIMARY KEY,
        ClientTenantId int NOT NULL,
        TaxRegistrationId int NOT NULL,
        EffectiveFrom date NOT NULL CONSTRAINT DF_OutletTaxRegistrations_From DEFAULT CONVERT(date, SYSUTCDATETIME()),
        UpdatedAt datetime2 NOT NULL CONSTRAINT DF_OutletTaxRegistrations_Updated DEFAULT SYSUTCDATETIME(),
        CONSTRAINT FK_OutletTaxRegistrations_Outlets FOREIGN KEY(OutletId) REFERENCES dbo.Outlets(Id),
        CONSTRAINT FK_OutletTaxRegistrations_ClientTenants FOREIGN KEY(ClientTenantId) REFERENCES dbo.ClientTenants(Id),
        CONSTRAINT FK_OutletTaxRegistrations_TaxRegistrations FOREIGN KEY(TaxRegistrationId) REFERENCES dbo.TaxRegistrations(Id)
    );
END;

IF OBJECT_ID('dbo.TenantFeatures', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.TenantFeatures
    (
        ClientTenantId int NOT NULL,
        FeatureCode nvarchar(60) NOT NULL,
        IsEnabled bit NOT NULL CONSTRAINT DF_TenantFeatures_Enabled DEFAULT 1,
        ConfigurationJson nvarchar(max) NOT NULL CONSTRAINT DF_TenantFeatures_Config DEFAULT N'{}',
        UpdatedAt datetime2 NOT NULL CONSTRAINT DF_TenantFeatures_Updated DEFAULT SYSUTCDATETIME(),
        CONSTRAINT PK_TenantFeatures PRIMARY KEY(ClientTenantId, FeatureCode),
        CONSTRAINT FK_TenantFeatures_ClientTenants FOREIGN KEY(ClientTenantId) REFERENCES dbo.ClientTenants(Id),
        CONSTRAINT FK_TenantFeatures_Features FOREIGN KEY(FeatureCode) REFERENCES dbo.FeatureDefinitions(Code),
        CONSTRAINT CK_TenantFeatures_Json CHECK (ISJSON(ConfigurationJson)=1)
    );
END;

IF OBJECT_ID('dbo.TenantSubscriptions', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.TenantSubscriptions
    (
        Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_TenantSubscriptions PRIMARY KEY,
        ClientTenantId int NOT NULL,
        PlanCode nvarchar(40) NOT NULL CONSTRAINT DF_TenantSubscriptions_Plan DEFAULT N'TRIAL',
        Status nvarchar(30) NOT NULL CONSTRAINT DF_TenantSubscriptions_Status DEFAULT N'Trial',
        StartsAt datetime2 NOT NULL CONSTRAINT DF_TenantSubscriptions_Start DEFAULT SYSUTCDATETIME(),
        EndsAt datetime2 NULL,
        MaxOutlets int NOT NULL CONSTRAINT DF_TenantSubscriptions_MaxOutlets DEFAULT 1,
        MaxUsers int NOT NULL CONSTRAINT DF_TenantSubscriptions_MaxUsers DEFAULT 5,
        CreatedAt datetime2 NOT NULL CONSTRAINT DF_TenantSubscriptions_Created DEFAULT SYSUTCDATETIME(),
        UpdatedAt datetime2 NULL,
        CONSTRAINT FK_TenantSubscriptions_ClientTenants FOREIGN KEY(ClientTenantId) REFERENCES dbo.ClientTenants(Id)
    );
    CREATE UNIQUE INDEX UX_TenantSubscriptions_Current ON dbo.TenantSubscriptions(ClientTenantId) WHERE Status IN (N'Trial', N'Active');
END;

IF OBJECT_ID('dbo.TenantProvisioningSteps', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.TenantProvisioningSteps
    (
        ClientTenantId int NOT NULL,
        StepCode nvarchar(50) NOT NULL,
        Status nvarchar(20) NOT NULL CONSTRAINT DF_TenantProvisioningSteps_Status DEFAULT N'Pending',
        ErrorMessage nvarchar(1000) NOT NULL CONSTRAINT DF_TenantProvisioningSteps_Error DEFAULT N'',
        CompletedAt datetime2 NULL,
        UpdatedAt datetime2 NOT NULL CONSTRAINT DF_TenantProvisioningSteps_Updated DEFAULT SYSUTCDATETIME(),
        CONSTRAINT PK_TenantProvisioningSteps PRIMARY KEY(ClientTenantId, StepCode),
        CONSTRAINT FK_TenantProvisioningSteps_ClientTenants FOREIGN KEY(ClientTenantId) REFERENCES dbo.ClientTenants(Id)
    );
END;

IF OBJECT_ID('dbo.InventoryBalances', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.InventoryBalances
    (
        Id bigint IDENTITY(1,1) NOT NULL CONSTRAINT PK_InventoryBalances PRIMARY KEY,
        ClientTenantId int NOT NULL,
        OutletId int NOT NULL,
        ProductId int NOT NULL,
        ProductVariantId int NULL,
        Quantity int NOT NULL CONSTRAINT DF_InventoryBalances_Quantity DEFAULT 0,
        ReservedQuantity int NOT NULL CONSTRAINT DF_InventoryBalances_Reserved DEFAULT 0,
        UpdatedAt datetime2 NOT NULL CONSTRAINT DF_InventoryBalances_Updated DEFAULT SYSUTCDATETIME(),
        CONSTRAINT FK_InventoryBalances_ClientTenants FOREIGN KEY(ClientTenantId) REFERENCES dbo.ClientTenants(Id),
        CONSTRAINT FK_InventoryBalances_Outlets FOREIGN KEY(OutletId) REFERENCES dbo.Outlets(Id),
        CONSTRAINT FK_InventoryBalances_Products FOREIGN KEY(ProductId) REFERENCES dbo.Products(Id),
        CONSTRAINT FK_InventoryBalances_Variants FOREIGN KEY(ProductVariantId) REFERENCES dbo.ProductVariants(Id),
        CONSTRAINT CK_InventoryBalances_NonNegative CHECK(Quantity >= 0 AND ReservedQuantity >= 0 AND ReservedQuantity <= Quantity)
    );
    CREATE UNIQUE INDEX UX_InventoryBalances_Item ON dbo.InventoryBalances(ClientTenantId, OutletId, ProductId, ProductVariantId);
    CREATE INDEX IX_InventoryBalances_Outlet_Quantity ON dbo.InventoryBalances(ClientTenantId, OutletId, Quantity);
END;

-- Create a default legal entity, tax registration, trial and module set for existing clients.
INSERT dbo.LegalEntities(ClientTenantId, Code, LegalName, Country)
SELECT c.Id, N'MAIN', COALESCE(NULLIF(c.LegalName, N''), c.Name), COALESCE(NULLIF(c.Country, N''), N'India')
FROM dbo.ClientTenants c
WHERE NOT EXISTS (SELECT 1 FROM dbo.LegalEntities e WHERE e.ClientTenantId=c.Id);

INSERT dbo.TaxRegistrations(ClientTenantId, LegalEntityId, Gstin, RegistrationName, State, IsGstRegistered, IsDefault)
SELECT c.Id, e.Id, CASE WHEN c.IsGstRegistered=1 THEN c.Gstin ELSE N'' END,
       COALESCE(NULLIF(c.LegalName,N''),c.Name), c.State, c.IsGstRegistered, 1
FROM dbo.ClientTenants c
JOIN dbo.LegalEntities e ON e.ClientTenantId=c.Id AND e.Code=N'MAIN'
WHERE NOT EXISTS (SELECT 1 FROM dbo.TaxRegistrations t WHERE t.ClientTenantId=c.Id);

INSERT dbo.OutletTaxRegistrations(OutletId, ClientTenantId, TaxRegistrationId)
SELECT o.Id, o.ClientTenantId, t.Id
FROM dbo.Outlets o
JOIN dbo.TaxRegistrations t ON t.ClientTenantId=o.ClientTenantId AND t.IsDefault=1
WHERE o.ClientTenantId IS NOT NULL
  AND NOT EXISTS (SELECT 1 FROM dbo.OutletTaxRegistrations x WHERE x.OutletId=o.Id);

INSERT dbo.TenantSubscriptions(ClientTenantId, PlanCode, Status, StartsAt, EndsAt)
SELECT c.Id, N'TRIAL', N'Trial', SYSUTCDATETIME(), DATEADD(day,30,SYSUTCDATETIME())
FROM dbo.ClientTenants c
WHERE NOT EXISTS (SELECT 1 FROM dbo.TenantSubscriptions s WHERE s.ClientTenantId=c.Id AND s.Status IN(N'Trial',N'Active'));

INSERT dbo.TenantProvisioningSteps(ClientTenantId,StepCode,Status,CompletedAt)
SELECT c.Id, steps.StepCode,
       CASE WHEN steps.StepCode IN(N'IDENTITY',N'GST',N'OWNER') THEN N'Completed' ELSE N'Pending' END,
       CASE WHEN steps.StepCode IN(N'IDENTITY',N'GST',N'OWNER') THEN SYSUTCDATETIME() ELSE NULL END
FROM dbo.ClientTenants c
CROSS APPLY (VALUES(N'IDENTITY'),(N'GST'),(N'OWNER'),(N'OUTLET'),(N'SERIES'),(N'CATALOG'),(N'READY')) steps(StepCode)
WHERE NOT EXISTS (SELECT 1 FROM dbo.TenantProvisioningSteps p WHERE p.ClientTenantId=c.Id AND p.StepCode=steps.StepCode);

INSERT dbo.TenantFeatures(ClientTenantId, FeatureCode, IsEnabled)
SELECT c.Id, f.Code, 1
FROM dbo.ClientTenants c CROSS JOIN dbo.FeatureDefinitions f
WHERE f.IsCore=1 AND NOT EXISTS
 (SELECT 1 FROM dbo.TenantFeatures tf WHERE tf.ClientTenantId=c.Id AND tf.FeatureCode=f.Code);

INSERT dbo.TenantFeatures(ClientTenantId, FeatureCode, IsEnabled)
SELECT c.Id, f.FeatureCode, 1
FROM dbo.ClientTenants c
CROSS APPLY (VALUES
 (N'RESTAURANT_CAFE',N'TABLES_KOT'),(N'RESTAURANT_CAFE',N'KITCHEN'),(N'RESTAURANT_CAFE',N'RECIPES_BOM'),(N'RESTAURANT_CAFE',N'PRINT_BRIDGE'),
 (N'BAKERY',N'BATCH_EXPIRY'),(N'BAKERY',N'RECIPES_BOM'),(N'BAKERY',N'WEIGHTED_UOM'),(N'BAKERY',N'PRODUCT_VARIANTS'),
 (N'GARMENTS',N'PRODUCT_VARIANTS'),(N'MOBILE_ELECTRONICS',N'PRODUCT_VARIANTS'),(N'MOBILE_ELECTRONICS',N'SERIAL_IMEI'),
 (N'STATIONERY',N'PRODUCT_VARIANTS')) f(ProfileCode,FeatureCode)
WHERE c.BusinessProfileCode=f.ProfileCode AND NOT EXISTS
 (SELECT 1 FROM dbo.TenantFeatures tf WHERE tf.ClientTenantId=c.Id AND tf.FeatureCode=f.FeatureCode);

-- Backward-compatible opening balance: place the legacy aggregate in the first outlet.
INSERT dbo.InventoryBalances(ClientTenantId, OutletId, ProductId, ProductVariantId, Quantity)
SELECT p.ClientTenantId, outlet.Id, p.Id, NULL, CASE WHEN p.StockQuantity < 0 THEN 0 ELSE p.StockQuantity END
FROM dbo.Products p
CROSS APPLY (SELECT TOP(1) o.Id FROM dbo.Outlets o WHERE o.ClientTenantId=p.ClientTenantId ORDER BY o.IsActive DESC,o.Id) outlet
WHERE p.ClientTenantId IS NOT NULL AND p.TrackStock=1 AND NOT EXISTS
 (SELECT 1 FROM dbo.InventoryBalances b WHERE b.ClientTenantId=p.ClientTenantId AND b.OutletId=outlet.Id AND b.ProductId=p.Id AND b.ProductVariantId IS NULL);

INSERT dbo.InventoryBalances(ClientTenantId, OutletId, ProductId, ProductVariantId, Quantity)
SELECT v.ClientTenantId, outlet.Id, v.ProductId, v.Id, CASE WHEN v.StockQuantity < 0 THEN 0 ELSE v.StockQuantity END
FROM dbo.ProductVariants v
CROSS APPLY (SELECT TOP(1) o.Id FROM dbo.Outlets o WHERE o.ClientTenantId=v.ClientTenantId ORDER BY o.IsActive DESC,o.Id) outlet
WHERE v.ClientTenantId IS NOT NULL AND v.TrackStock=1 AND NOT EXISTS
 (SELECT 1 FROM dbo.InventoryBalances b WHERE b.ClientTenantId=v.ClientTenantId AND b.OutletId=outlet.Id AND b.ProductId=v.ProductId AND b.ProductVariantId=v.Id);

-- Document numbers belong to a tenant/outlet, not to the whole SaaS database.
IF EXISTS (SELECT 1 FROM sys.indexes WHERE object_id=OBJECT_ID('dbo.Invoices') AND name='IX_Invoices_InvoiceNumber')
    DROP INDEX IX_Invoices_InvoiceNumber ON dbo.Invoices;
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id=OBJECT_ID('dbo.Invoices') AND name='UX_Invoices_Tenant_Outlet_Number')
    CREATE UNIQUE INDEX UX_Invoices_Tenant_Outlet_Number ON dbo.Invoices(ClientTenantId, OutletId, InvoiceNumber);

IF EXISTS (SELECT 1 FROM sys.indexes WHERE object_id=OBJECT_ID('dbo.GoodsReceiptNotes') AND name='IX_GoodsReceiptNotes_GrnNumber')
    DROP INDEX IX_GoodsReceiptNotes_GrnNumber ON dbo.GoodsReceiptNotes;
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id=OBJECT_ID('dbo.GoodsReceiptNotes') AND name='UX_GRN_Tenant_Outlet_Number')
    CREATE UNIQUE INDEX UX_GRN_Tenant_Outlet_Number ON dbo.GoodsReceiptNotes(ClientTenantId, OutletId, GrnNumber);

IF EXISTS (SELECT 1 FROM sys.indexes WHERE object_id=OBJECT_ID('dbo.PurchaseOrders') AND name='IX_PurchaseOrders_PurchaseOrderNumber')
    DROP INDEX IX_PurchaseOrders_PurchaseOrderNumber ON dbo.PurchaseOrders;
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id=OBJECT_ID('dbo.PurchaseOrders') AND name='UX_PO_Tenant_Outlet_Number')
    CREATE UNIQUE INDEX UX_PO_Tenant_Outlet_Number ON dbo.PurchaseOrders(ClientTenantId, OutletId, PurchaseOrderNumber);

EXEC(N'CREATE OR ALTER PROCEDURE dbo.usp_TenantProvisioning_Refresh
    @ClientTenantId int
AS
BEGIN
    SET NOCOUNT ON;
    IF @ClientTenantId IS NULL RETURN;
    DECLARE @HasOutlet bit=CASE WHEN EXISTS(SELECT 1 FROM dbo.Outlets WHERE ClientTenantId=@ClientTenantId AND IsActive=1) THEN 1 ELSE 0 END;
    DECLARE @HasSeries bit=CASE WHEN EXISTS(SELECT 1 FROM dbo.InvoiceSeriesSettings s JOIN dbo.Outlets o ON o.Id=s.OutletId WHERE o.ClientTenantId=@ClientTenantId AND s.IsActive=1) THEN 1 ELSE 0 END;
    DECLARE @HasCatalog bit=CASE WHEN EXISTS(SELECT 1 FROM dbo.Products WHERE ClientTenantId=@ClientTenantId AND IsActive=1) THEN 1 ELSE 0 END;

    MERGE dbo.TenantProvisioningSteps target
    USING (VALUES
      (@ClientTenantId,N''OUTLET'',CASE WHEN @HasOutlet=1 THEN N''Completed'' ELSE N''Pending'' END),
      (@ClientTenantId,N''SERIES'',CASE WHEN @HasSeries=1 THEN N''Completed'' ELSE N''Pending'' END),
      (@ClientTenantId,N''CATALOG'',CASE WHEN @HasCatalog=1 THEN N''Completed'' ELSE N''Pending'' END)
    ) source(ClientTenantId,StepCode,Status)
    ON target.ClientTenantId=source.ClientTenantId AND target.StepCode=source.StepCode
    WHEN MATCHED THEN UPDATE SET Status=source.Status,CompletedAt=CASE WHEN source.Status=N''Completed'' THEN COALESCE(target.CompletedAt,SYSUTCDATETIME()) ELSE NULL END,UpdatedAt=SYSUTCDATETIME()
    WHEN NOT MATCHED THEN INSERT(ClientTenantId,StepCode,Status,CompletedAt) VALUES(source.ClientTenantId,source.StepCode,source.Status,CASE WHEN source.Status=N''Completed'' THEN SYSUTCDATETIME() ELSE NULL END);

    DECLARE @Ready bit=CASE WHEN @HasOutlet=1 AND @HasSeries=1 AND @HasCatalog=1 THEN 1 ELSE 0 END;
    MERGE dbo.TenantProvisioningSteps target
    USING (SELECT @ClientTenantId ClientTenantId,N''READY'' StepCode,CASE WHEN @Ready=1 THEN N''Completed'' ELSE N''Pending'' END Status) source
    ON target.ClientTenantId=source.ClientTenantId AND target.StepCode=source.StepCode
    WHEN MATCHED THEN UPDATE SET Status=source.Status,CompletedAt=CASE WHEN source.Status=N''Completed'' THEN COALESCE(target.CompletedAt,SYSUTCDATETIME()) ELSE NULL END,UpdatedAt=SYSUTCDATETIME()
    WHEN NOT MATCHED THEN INSERT(ClientTenantId,StepCode,Status,CompletedAt) VALUES(source.ClientTenantId,source.StepCode,source.Status,CASE WHEN source.Status=N''Completed'' THEN SYSUTCDATETIME() ELSE NULL END);

    UPDATE dbo.ClientTenants SET ProvisioningStatus=CASE WHEN @Ready=1 THEN N''Ready'' WHEN @HasOutlet=1 THEN N''Configuring'' ELSE N''PendingSetup'' END,UpdatedAt=SYSUTCDATETIME() WHERE Id=@ClientTenantId;
END;');

EXEC(N'CREATE OR ALTER TRIGGER dbo.trg_Outlets_Provisioning ON dbo.Outlets AFTER INSERT,UPDATE AS
BEGIN SET NOCOUNT ON; DECLARE @id int; DECLARE c CURSOR LOCAL FAST_FORWARD FOR SELECT DISTINCT ClientTenantId FROM inserted WHERE ClientTenantId IS NOT NULL; OPEN c; FETCH NEXT FROM c INTO @id; WHILE @@FETCH_STATUS=0 BEGIN EXEC dbo.usp_TenantProvisioning_Refresh @id; FETCH NEXT FROM c INTO @id; END; CLOSE c; DEALLOCATE c; END;');
EXEC(N'CREATE OR ALTER TRIGGER dbo.trg_InvoiceSeries_Provisioning ON dbo.InvoiceSeriesSettings AFTER INSERT,UPDATE AS
BEGIN SET NOCOUNT ON; DECLARE @id int; DECLARE c CURSOR LOCAL FAST_FORWARD FOR SELECT DISTINCT o.ClientTenantId FROM inserted i JOIN dbo.Outlets o ON o.Id=i.OutletId WHERE o.ClientTenantId IS NOT NULL; OPEN c; FETCH NEXT FROM c INTO @id; WHILE @@FETCH_STATUS=0 BEGIN EXEC dbo.usp_TenantProvisioning_Refresh @id; FETCH NEXT FROM c INTO @id; END; CLOSE c; DEALLOCATE c; END;');
EXEC(N'CREATE OR ALTER TRIGGER dbo.trg_Products_Provisioning ON dbo.Products AFTER INSERT,UPDATE AS
BEGIN SET NOCOUNT ON; DECLARE @id int; DECLARE c CURSOR LOCAL FAST_FORWARD FOR SELECT DISTINCT ClientTenantId FROM inserted WHERE ClientTenantId IS NOT NULL; OPEN c; FETCH NEXT FROM c INTO @id; WHILE @@FETCH_STATUS=0 BEGIN EXEC dbo.usp_TenantProvisioning_Refresh @id; FETCH NEXT FROM c INTO @id; END; CLOSE c; DEALLOCATE c; END;');

DECLARE @refreshTenantId int;
DECLARE refresh_cursor CURSOR LOCAL FAST_FORWARD FOR SELECT Id FROM dbo.ClientTenants;
OPEN refresh_cursor; FETCH NEXT FROM refresh_cursor INTO @refreshTenantId;
WHILE @@FETCH_STATUS=0 BEGIN EXEC dbo.usp_TenantProvisioning_Refresh @refreshTenantId; FETCH NEXT FROM refresh_cursor INTO @refreshTenantId; END;
CLOSE refresh_cursor; DEALLOCATE refresh_cursor;

-- SQL-level protection for all new tenant-owned structures.
IF SCHEMA_ID(N'Security') IS NULL EXEC(N'CREATE SCHEMA Security');
EXEC(N'CREATE OR ALTER FUNCTION Security.fn_TenantAccess(@ClientTenantId int)
RETURNS TABLE WITH SCHEMABINDING AS RETURN
SELECT 1 AS Allowed
WHERE @ClientTenantId = CONVERT(int, SESSION_CONTEXT(N''ClientTenantId''))
   OR CONVERT(bit, COALESCE(SESSION_CONTEXT(N''IsSuperAdmin''),0)) = 1;');

IF NOT EXISTS (SELECT 1 FROM sys.security_policies WHERE name=N'TenantFoundationPolicy')
BEGIN
    EXEC(N'CREATE SECURITY POLICY Security.TenantFoundationPolicy
      ADD FILTER PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.LegalEntities,
      ADD BLOCK PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.LegalEntities AFTER INSERT,
      ADD FILTER PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.TaxRegistrations,
      ADD BLOCK PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.TaxRegistrations AFTER INSERT,
      ADD FILTER PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.TenantFeatures,
      ADD BLOCK PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.TenantFeatures AFTER INSERT,
      ADD FILTER PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.TenantSubscriptions,
      ADD BLOCK PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.TenantSubscriptions AFTER INSERT,
      ADD FILTER PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.InventoryBalances,
      ADD BLOCK PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.InventoryBalances AFTER INSERT
      WITH (STATE=ON);');
END;
""");
    }

    /// <summary>
    /// Undoes Up in a single batch that removes the security policy, the three provisioning
    /// triggers, the refresh procedure and the nine tables Up created.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The policy is dropped first because a table bound to a security policy cannot be dropped
        // while the policy references it. Triggers and the procedure go next so nothing calls into
        // tables being removed. Tables are dropped referencing-before-referenced so foreign keys
        // never block a drop: OutletTaxRegistrations before TaxRegistrations before LegalEntities,
        // and TenantFeatures before FeatureDefinitions. IF EXISTS on each drop lets a partly
        // reverted database run this again.
        migrationBuilder.Sql("""
IF EXISTS (SELECT 1 FROM sys.security_policies WHERE name=N'TenantFoundationPolicy')
    DROP SECURITY POLICY Security.TenantFoundationPolicy;
DROP TRIGGER IF EXISTS dbo.trg_Outlets_Provisioning;
DROP TRIGGER IF EXISTS dbo.trg_InvoiceSeries_Provisioning;
DROP TRIGGER IF EXISTS dbo.trg_Products_Provisioning;
DROP PROCEDURE IF EXISTS dbo.usp_TenantProvisioning_Refresh;
DROP TABLE IF EXISTS dbo.InventoryBalances;
DROP TABLE IF EXISTS dbo.TenantProvisioningSteps;
DROP TABLE IF EXISTS dbo.TenantSubscriptions;
DROP TABLE IF EXISTS dbo.TenantFeatures;
DROP TABLE IF EXISTS dbo.OutletTaxRegistrations;
DROP TABLE IF EXISTS dbo.TaxRegistrations;
DROP TABLE IF EXISTS dbo.LegalEntities;
DROP TABLE IF EXISTS dbo.FeatureDefinitions;
DROP TABLE IF EXISTS dbo.BusinessProfiles;
""");
    }
}
