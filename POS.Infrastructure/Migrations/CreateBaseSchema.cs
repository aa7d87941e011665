/*
 * Builds the base point-of-sale schema in six separate Sql batches, each a run of guarded CREATE
 * TABLE blocks with their indexes and any seed rows. Batch order follows the foreign keys: each
 * table a constraint points at is made in an earlier batch or earlier in the same one, so Products
 * follows Categories and Invoices follows Outlets and Customers. Every block checks OBJECT_ID
 * first. When its table already exists, the whole block is skipped, indexes and seed rows
 * included.
 */
#nullable disable
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;
namespace POS.Infrastructure.Migrations;
/// <summary>
/// Creates the base tables that the later migrations alter or use: outlets, settings, customers,
/// suppliers, the catalogue, units, stock movements, menus, shifts, sales, held and table bills,
/// purchases, expenses and printing. Each table holds only the columns it had before the later
/// migrations, which add the rest. A table is created only when absent, so an existing database is
/// left unchanged.
/// </summary>
[DbContext(typeof(PosDbContext))]
[Migration("20260430080000_CreateBaseSchema")]
public sealed class CreateBaseSchema : Migration
{
    /// <summary>
    /// Lines, items, payments, variants and menu assignments are deleted with their parent; every
    /// other reference restricts. Document numbers and barcodes start globally unique; later
    /// migrations scope them per tenant and outlet. PrintRoutes carries ClientTenantId for the
    /// print-route procedures. The model's seed rows (walk-in customer, currency setting, units of
    /// measure) are inserted with the tables.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Outlet codes and setting keys are unique across the whole database, since neither table
        // has a tenant column. The seed rows go in with IDENTITY_INSERT so that the currency
        // setting and the walk-in customer both get Id 1. It is switched off straight after,
        // because SQL Server lets only one table per session have it on. After an explicit Id 1,
        // SQL Server moves the identity past it, so the next customer added gets Id 2. The walk-in
        // row has a null ClientTenantId. Customer contact columns are nullable, while supplier
        // ones default to empty strings.
        migrationBuilder.Sql(@"IF OBJECT_ID(N'dbo.Outlets',N'U') IS NULL
BEGIN
 CREATE TABLE dbo.Outlets(
  Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_Outlets PRIMARY KEY,
  Code nvarchar(30) NOT NULL, Name nvarchar(140) NOT NULL,
  City nvarchar(80) NOT NULL CONSTRAINT DF_Outlets_City DEFAULT N'',
  State nvarchar(80) NOT NULL CONSTRAINT DF_Outlets_State DEFAULT N'',
  DefaultCashFloat decimal(18,2) NOT NULL CONSTRAINT DF_Outlets_DefaultCashFloat DEFAULT 0,
  IsActive bit NOT NULL CONSTRAINT DF_Outlets_IsActive DEFAULT 1,
  CreatedAt datetime2 NOT NULL CONSTRAINT DF_Outlets_CreatedAt DEFAULT SYSUTCDATETIME(),
  UpdatedAt datetime2 NOT NULL CONSTRAINT DF_Outlets_UpdatedAt DEFAULT SYSUTCDATETIME()
 );
 CREATE UNIQUE INDEX IX_Outlets_Code ON dbo.Outlets(Code);
END;
IF OBJECT_ID(N'dbo.AppSettings',N'U') IS NULL
BEGIN
 CREATE TABLE dbo.AppSettings(
  Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_AppSettings PRIMARY KEY,
  [Key] nvarchar(100) NOT NULL, [Value] nvarchar(max) NOT NULL,
  UpdatedAt datetime2 NOT NULL CONSTRAINT DF_AppSettings_UpdatedAt DEFAULT SYSUTCDATETIME()
 );
 CREATE UNIQUE INDEX IX_AppSettings_Key ON dbo.AppSettings([Key]);
 SET IDENTITY_INSERT dbo.AppSettings ON;
 INSERT INTO dbo.AppSettings(Id,[Key],[Value],UpdatedAt) VALUES(1,N'CurrencyCode',N'INR','20260101');
 SET IDENTITY_INSERT dbo.AppSettings OFF;
END;
IF OBJECT_ID(N'dbo.Customers',N'U') IS NULL
BEGIN
 CREATE TABLE dbo.Customers(
  Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_Customers PRIMARY KEY,
  ClientTenantId int NULL, Name nvarchar(140) NOT NULL,
  PhoneNumber nvarchar(20) NULL, Email nvarchar(120) NULL, Address nvarchar(250) NULL,
  Gstin nvarchar(20) NULL, LegalName nvarchar(180) NULL, PlaceOfSupply nvarchar(80) NULL,
  IsActive bit NOT NULL CONSTRAINT DF_Customers_IsActive DEFAULT 1,
  CreatedAt datetime2 NOT NULL CONSTRAINT DF_Customers_CreatedAt DEFAULT SYSUTCDATETIME()
 );
 CREATE INDEX IX_Customers_ClientTenantId ON dbo.Customers(ClientTenantId);
 SET IDENTITY_INSERT dbo.Customers ON;
 INSERT INTO dbo.Customers(Id,Name,PhoneNumber,Email,Address,IsActive,CreatedAt)
 VALUES(1,N'Walk-in Customer',N'0000000000',N'walkin@local.pos',N'Store Counter',1,'20260101');
 SET IDENTITY_INSERT dbo.Customers OFF;
END;
IF OBJECT_ID(N'dbo.Suppliers',N'U') IS NULL
BEGIN
 CREATE TABLE dbo.Suppliers(
  Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_Suppliers PRIMARY KEY,
  ClientTenantId int NULL, Name nvarchar(140) NOT NULL,
  Phone nvarchar(20) NOT NULL CONSTRAINT DF_Suppliers_Phone DEFAULT N'',
  Gstin nvarchar(20) NOT NULL CONSTRAINT DF_Suppliers_Gstin DEFAULT N'',
  Address nvarchar(250) NOT NULL CONSTRAINT DF_Suppliers_Address DEFAULT N'',
  IsActive bit NOT NULL CONSTRAINT DF_Suppliers_IsActive DEFAULT 1,
  CreatedAt datetime2 NOT NULL CONSTRAINT DF_Suppliers_CreatedAt DEFAULT SYSUTCDATETIME(),
  UpdatedAt datetime2 NOT NULL CONSTRAINT DF_Suppliers_UpdatedAt DEFAULT SYSUTCDATETIME()
 );
 CREATE INDEX IX_Suppliers_ClientTenantId ON dbo.Suppliers(ClientTenantId);
END;");

        // Barcodes are unique only when non-empty. Both filtered indexes skip the empty default,
        // so any number of products or variants may lack one, but a second product with barcode
        // ABC1 fails. Product and variant barcodes are checked in separate indexes, so a variant
        // can repeat its product's barcode. Variants are deleted with their product, but audit
        // logs and stock movements restrict, so a product with any history cannot be deleted. A
        // category with subcategories or products blocks its own delete in the same way.
        // Products.Uom is free text whose default matches the seeded Piece code, with no key to
        // ProductUoms.
        migrationBuilder.Sql(@"IF OBJECT_ID(N'dbo.Categories',N'U') IS NULL
BEGIN
 CREATE TABLE dbo.Categories(
  Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_Categories PRIMARY KEY,
  ParentCategoryId int NULL, Name nvarchar(100) NOT NULL,
  Description nvarchar(250) NOT NULL CONSTRAINT DF_Categories_Description DEFAULT N'',
  IsActive bit NOT NULL CONSTRAINT DF_Categories_IsActive DEFAULT 1,
  CreatedAt datetime2 NOT NULL CONSTRAINT DF_Categories_CreatedAt DEFAULT SYSUTCDATETIME(),
  UpdatedAt datetime2 NOT NULL CONSTRAINT DF_Categories_UpdatedAt DEFAULT SYSUTCDATETIME(),
  CONSTRAINT FK_Categories_Categories_ParentCategoryId FOREIGN KEY(ParentCategoryId) REFERENCES dbo.Categories(Id)
 );
 CREATE INDEX IX_Categories_ParentCategoryId ON dbo.Categories(ParentCategoryId);
END;
IF OBJECT_ID(N'dbo.Products',N'U') IS NULL
BEGIN
 CREATE TABLE dbo.Products(
  Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_Products PRIMARY KEY,
  CategoryId int NOT NULL, Name nvarchar(160) NOT NULL,
  Barcode nvarchar(64) NOT NULL CONSTRAINT DF_Products_Barcode DEFAULT N'',
  BrandName nvarchar(100) NOT NULL CONSTRAINT DF_Products_BrandName DEFAULT N'',
  CompanyName nvarchar(160) NOT NULL CONSTRAINT DF_Products_CompanyName DEFAULT N'',
  ProductCode nvarchar(50) NOT NULL CONSTRAINT DF_Products_ProductCode DEFAULT N'',
  ShortDescription nvarchar(250) NOT NULL CONSTRAINT DF_Products_ShortDescription DEFAULT N'',
  FullDescription nvarchar(max) NOT NULL CONSTRAINT DF_Products_FullDescription DEFAULT N'',
  FoodType nvarchar(30) NOT NULL CONSTRAINT DF_Products_FoodType DEFAULT N'Not specified',
  KitchenDepartment nvarchar(80) NOT NULL CONSTRAINT DF_Products_KitchenDepartment DEFAULT N'',
  Uom nvarchar(20) NOT NULL CONSTRAINT DF_Products_Uom DEFAULT N'Pc',
  HsnCode nvarchar(20) NOT NULL CONSTRAINT DF_Products_HsnCode DEFAULT N'',
  GstType nvarchar(30) NOT NULL CONSTRAINT DF_Products_GstType DEFAULT N'CGST + SGST',
  PurchasePrice decimal(18,2) NOT NULL CONSTRAINT DF_Products_PurchasePrice DEFAULT 0,
  SellingPrice decimal(18,2) NOT NULL CONSTRAINT DF_Products_SellingPrice DEFAULT 0,
  WholesalePrice decimal(18,2) NOT NULL CONSTRAINT DF_Products_WholesalePrice DEFAULT 0,
  SpecialPrice decimal(18,2) NOT NULL CONSTRAINT DF_Products_SpecialPrice DEFAULT 0,
  TaxRate decimal(18,2) NOT NULL CONSTRAINT DF_Products_TaxRate DEFAULT 0,
  CessRate decimal(18,2) NOT NULL CONSTRAINT DF_Products_CessRate DEFAULT 0,
  SalesCommissionPercent decimal(18,2) NOT NULL CONSTRAINT DF_Products_SalesCommissionPercent DEFAULT 0,
  TrackStock bit NOT NULL CONSTRAINT DF_Products_TrackStock DEFAULT 1,
  StockQuantity int NOT NULL CONSTRAINT DF_Products_StockQuantity DEFAULT 0,
  ReorderLevel int NOT NULL CONSTRAINT DF_Products_ReorderLevel DEFAULT 0,
  ReorderQuantity int NOT NULL CONSTRAINT DF_Products_ReorderQuantity DEFAULT 0,
  ExpiryAlertDays int NOT NULL CONSTRAINT DF_Products_ExpiryAlertDays DEFAULT 0,
  IsQuickItem bit NOT NULL CONSTRAINT DF_Products_IsQuickItem DEFAULT 0,
  IsActive bit NOT NULL CONSTRAINT DF_Products_IsActive DEFAULT 1,
  CreatedAt datetime2 NOT NULL CONSTRAINT DF_Products_CreatedAt DEFAULT SYSUTCDATETIME(),
  UpdatedAt datetime2 NOT NULL CONSTRAINT DF_Products_UpdatedAt DEFAULT SYSUTCDATETIME(),
  CONSTRAINT FK_Products_Categories_CategoryId FOREIGN KEY(CategoryId) REFERENCES dbo.Categories(Id)
 );
 CREATE INDEX IX_Products_CategoryId ON dbo.Products(CategoryId);
 CREATE UNIQUE INDEX IX_Products_Barcode ON dbo.Products(Barcode) WHERE Barcode <> N'';
END;
IF OBJECT_ID(N'dbo.ProductVariants',N'U') IS NULL
BEGIN
 CREATE TABLE dbo.ProductVariants(
  Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_ProductVariants PRIMARY KEY,
  ProductId int NOT NULL, Name nvarchar(100) NOT NULL,
  Barcode nvarchar(64) NOT NULL CONSTRAINT DF_ProductVariants_Barcode DEFAULT N'',
  PurchasePrice decimal(18,2) NOT NULL CONSTRAINT DF_ProductVariants_PurchasePrice DEFAULT 0,
  SellingPrice decimal(18,2) NOT NULL CONSTRAINT DF_ProductVariants_SellingPrice DEFAULT 0,
  TrackStock bit NOT NULL CONSTRAINT DF_ProductVariants_TrackStock DEFAULT 1,
  StockQuantity int NOT NULL CONSTRAINT DF_ProductVariants_StockQuantity DEFAULT 0,
  ReorderLevel int NOT NULL CONSTRAINT DF_ProductVariants_ReorderLevel DEFAULT 0,
  IsDefault bit NOT NULL CONSTRAINT DF_ProductVariants_IsDefault DEFAULT 0,
  IsActive bit NOT NULL CONSTRAINT DF_ProductVariants_IsActive DEFAULT 1,
  CONSTRAINT FK_ProductVariants_Products_ProductId FOREIGN KEY(ProductId) REFERENCES dbo.Products(Id) ON DELETE CASCADE
 );
 CREATE INDEX IX_ProductVariants_ProductId ON dbo.ProductVariants(ProductId);
 CREATE UNIQUE INDEX IX_ProductVariants_Barcode ON dbo.ProductVariants(Barcode) WHERE Barcode <> N'';
END;
IF OBJECT_ID(N'dbo.ProductVariantNames',N'U') IS NULL
BEGIN
 CREATE TABLE dbo.ProductVariantNames(
  Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_ProductVariantNames PRIMARY KEY,
  Name nvarchar(100) NOT NULL,
  IsActive bit NOT NULL CONSTRAINT DF_ProductVariantNames_IsActive DEFAULT 1
 );
 CREATE UNIQUE INDEX IX_ProductVariantNames_Name ON dbo.ProductVariantNames(Name);
END;
IF OBJECT_ID(N'dbo.ProductUoms',N'U') IS NULL
BEGIN
 CREATE TABLE dbo.ProductUoms(
  Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_ProductUoms PRIMARY KEY,
  ClientTenantId int NULL, Name nvarchar(100) NOT NULL, Code nvarchar(20) NOT NULL,
  IsActive bit NOT NULL CONSTRAINT DF_ProductUoms_IsActive DEFAULT 1,
  CreatedAt datetime2 NOT NULL CONSTRAINT DF_ProductUoms_CreatedAt DEFAULT SYSUTCDATETIME(),
  UpdatedAt datetime2 NOT NULL CONSTRAINT DF_ProductUoms_UpdatedAt DEFAULT SYSUTCDATETIME()
 );
 CREATE INDEX IX_ProductUoms_ClientTenantId ON dbo.ProductUoms(ClientTenantId);
 SET IDENTITY_INSERT dbo.ProductUoms ON;
 INSERT INTO dbo.ProductUoms(Id,Name,Code,IsActive,CreatedAt,UpdatedAt)
 VALUES(1,N'Piece',N'Pc',1,'20260101','20260101'),
 (2,N'Kilogram',N'Kg',1,'20260101','20260101'),
 (3,N'Gram',N'g',1,'20260101','20260101'),
 (4,N'Litre',N'L',1,'20260101','20260101'),
 (5,N'Millilitre',N'ml',1,'20260101','20260101'),
 (6,N'Box',N'Box',1,'20260101','20260101'),
 (7,N'Packet',N'Pkt',1,'20260101','20260101'),
 (8,N'Tray',N'Tray',1,'20260101','20260101');
 SET IDENTITY_INSERT dbo.ProductUoms OFF;
END;
IF OBJECT_ID(N'dbo.InventoryAuditLogs',N'U') IS NULL
BEGIN
 CREATE TABLE dbo.InventoryAuditLogs(
  Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_InventoryAuditLogs PRIMARY KEY,
  ClientTenantId int NULL, ProductId int NOT NULL, ProductVariantId int NULL,
  Action nvarchar(80) NOT NULL,
  BeforeValue nvarchar(500) NOT NULL CONSTRAINT DF_InventoryAuditLogs_BeforeValue DEFAULT N'',
  AfterValue nvarchar(500) NOT NULL CONSTRAINT DF_InventoryAuditLogs_AfterValue DEFAULT N'',
  ActorName nvarchar(120) NOT NULL CONSTRAINT DF_InventoryAuditLogs_ActorName DEFAULT N'',
  CreatedAt datetime2 NOT NULL CONSTRAINT DF_InventoryAuditLogs_CreatedAt DEFAULT SYSUTCDATETIME(),
  CONSTRAINT FK_InventoryAuditLogs_Products_ProductId FOREIGN KEY(ProductId) REFERENCES dbo.Products(Id),
  CONSTRAINT FK_InventoryAuditLogs_ProductVariants_ProductVariantId FOREIGN KEY(ProductVariantId) REFERENCES dbo.ProductVariants(Id)
 );
 CREATE INDEX IX_InventoryAuditLogs_ClientTenantId_CreatedAt ON dbo.InventoryAuditLogs(ClientTenantId,CreatedAt);
 CREATE INDEX IX_InventoryAuditLogs_ProductId ON dbo.InventoryAuditLogs(ProductId);
 CREATE INDEX IX_InventoryAuditLogs_ProductVariantId ON dbo.InventoryAuditLogs(ProductVariantId);
END;
IF OBJECT_ID(N'dbo.StockMovements',N'U') IS NULL
BEGIN
 CREATE TABLE dbo.StockMovements(
  Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_StockMovements PRIMARY KEY,
  ClientTenantId int NULL, OutletId int NULL, ProductId int NOT NULL, ProductVariantId int NULL,
  MovementType int NOT NULL, Quantity int NOT NULL, ReferenceType int NOT NULL, ReferenceId int NULL,
  Reason nvarchar(250) NOT NULL CONSTRAINT DF_StockMovements_Reason DEFAULT N'',
  CreatedAt datetime2 NOT NULL CONSTRAINT DF_StockMovements_CreatedAt DEFAULT SYSUTCDATETIME(),
  CONSTRAINT FK_StockMovements_Outlets_OutletId FOREIGN KEY(OutletId) REFERENCES dbo.Outlets(Id),
  CONSTRAINT FK_StockMovements_Products_ProductId FOREIGN KEY(ProductId) REFERENCES dbo.Products(Id),
  CONSTRAINT FK_StockMovements_ProductVariants_ProductVariantId FOREIGN KEY(ProductVariantId) REFERENCES dbo.ProductVariants(Id)
 );
 CREATE INDEX IX_StockMovements_ClientTenantId_OutletId ON dbo.StockMovements(ClientTenantId,OutletId);
 CREATE INDEX IX_StockMovements_OutletId ON dbo.StockMovements(OutletId);
 CREATE INDEX IX_StockMovements_ProductId ON dbo.StockMovements(ProductId);
 CREATE INDEX IX_StockMovements_ProductVariantId ON dbo.StockMovements(ProductVariantId);
 CREATE INDEX IX_StockMovements_ReferenceType_ReferenceId ON dbo.StockMovements(ReferenceType,ReferenceId);
END;");

        // The unique (OutletId, Name) index lets two outlets each have a menu called Lunch, but
        // one outlet cannot have it twice. Because it leads with OutletId, it also serves lookups
        // by outlet. Deleting a menu removes its category and product assignments. A category or
        // product that is still on any menu cannot be deleted, because those keys restrict.
        // MenuProducts.PriceOverride is the one nullable price here, and ActiveFrom and ActiveTo
        // may each be null. An outlet cannot be deleted while any dining table or menu points at
        // it.
        migrationBuilder.Sql(@"IF OBJECT_ID(N'dbo.DiningTables',N'U') IS NULL
BEGIN
 CREATE TABLE dbo.DiningTables(
  Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_DiningTables PRIMARY KEY,
  OutletId int NOT NULL, Code nvarchar(30) NOT NULL,
  Section nvarchar(60) NOT NULL CONSTRAINT DF_DiningTables_Section DEFAULT N'',
  Status int NOT NULL CONSTRAINT DF_DiningTables_Status DEFAULT 0,
  IsActive bit NOT NULL CONSTRAINT DF_DiningTables_IsActive DEFAULT 1,
  CreatedAt datetime2 NOT NULL CONSTRAINT DF_DiningTables_CreatedAt DEFAULT SYSUTCDATETIME(),
  UpdatedAt datetime2 NOT NULL CONSTRAINT DF_DiningTables_UpdatedAt DEFAULT SYSUTCDATETIME(),
  CONSTRAINT FK_DiningTables_Outlets_OutletId FOREIGN KEY(OutletId) REFERENCES dbo.Outlets(Id)
 );
 CREATE INDEX IX_DiningTables_OutletId ON dbo.DiningTables(OutletId);
END;
IF OBJECT_ID(N'dbo.Menus',N'U') IS NULL
BEGIN
 CREATE TABLE dbo.Menus(
  Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_Menus PRIMARY KEY,
  OutletId int NOT NULL, Name nvarchar(140) NOT NULL,
  ServiceMode nvarchar(30) NOT NULL CONSTRAINT DF_Menus_ServiceMode DEFAULT N'Dine In',
  ActiveFrom datetime2 NULL, ActiveTo datetime2 NULL,
  IsActive bit NOT NULL CONSTRAINT DF_Menus_IsActive DEFAULT 1,
  CreatedAt datetime2 NOT NULL CONSTRAINT DF_Menus_CreatedAt DEFAULT SYSUTCDATETIME(),
  UpdatedAt datetime2 NOT NULL CONSTRAINT DF_Menus_UpdatedAt DEFAULT SYSUTCDATETIME(),
  CONSTRAINT FK_Menus_Outlets_OutletId FOREIGN KEY(OutletId) REFERENCES dbo.Outlets(Id)
 );
 CREATE UNIQUE INDEX IX_Menus_OutletId_Name ON dbo.Menus(OutletId,Name);
END;
IF OBJECT_ID(N'dbo.MenuCategories',N'U') IS NULL
BEGIN
 CREATE TABLE dbo.MenuCategories(
  Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_MenuCategories PRIMARY KEY,
  MenuId int NOT NULL, CategoryId int NOT NULL,
  DisplayOrder int NOT NULL CONSTRAINT DF_MenuCategories_DisplayOrder DEFAULT 0,
  IsActive bit NOT NULL CONSTRAINT DF_MenuCategories_IsActive DEFAULT 1,
  CONSTRAINT FK_MenuCategories_Menus_MenuId FOREIGN KEY(MenuId) REFERENCES dbo.Menus(Id) ON DELETE CASCADE,
  CONSTRAINT FK_MenuCategories_Categories_CategoryId FOREIGN KEY(CategoryId) REFERENCES dbo.Categories(Id)
 );
 CREATE INDEX IX_MenuCategories_MenuId ON dbo.MenuCategories(MenuId);
 CREATE INDEX IX_MenuCategories_CategoryId ON dbo.MenuCategories(CategoryId);
END;
IF OBJECT_ID(N'dbo.MenuProducts',N'U') IS NULL
BEGIN
 CREATE TABLE dbo.MenuProducts(
  Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_MenuProducts PRIMARY KEY,
  MenuId int NOT NULL, ProductId int NOT NULL,
  DisplayOrder int NOT NULL CONSTRAINT DF_MenuProducts_DisplayOrder DEFAULT 0,
  PriceOverride decimal(18,2) NULL,
  IsAvailable bit NOT NULL CONSTRAINT DF_MenuProducts_IsAvailable DEFAULT 1,
  CONSTRAINT FK_MenuProducts_Menus_MenuId FOREIGN KEY(MenuId) REFERENCES dbo.Menus(Id) ON DELETE CASCADE,
  CONSTRAINT FK_MenuProducts_Products_ProductId FOREIGN KEY(ProductId) REFERENCES dbo.Products(Id)
 );
 CREATE INDEX IX_MenuProducts_MenuId ON dbo.MenuProducts(MenuId);
 CREATE INDEX IX_MenuProducts_ProductId ON dbo.MenuProducts(ProductId);
END;");

        // Invoice numbers are unique across all tenants and outlets at this stage. Deleting an
        // invoice cascades to its items and payments in one statement, while the customer, outlet,
        // product and variant keys restrict. InvoiceItems.LineTotal, Quantity and UnitPrice, and
        // Payments.Amount and Method, have no defaults, so each insert must supply them. The shift
        // totals are plain columns that start at 0, so whatever closes a shift must write them.
        // The (OutletId, Status) index supports finding an outlet's Open shift. Reconciliation
        // lines are removed with their shift session.
        migrationBuilder.Sql(@"IF OBJECT_ID(N'dbo.ShiftSessions',N'U') IS NULL
BEGIN
 CREATE TABLE dbo.ShiftSessions(
  Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_ShiftSessions PRIMARY KEY,
  ClientTenantId int NULL, OutletId int NOT NULL, ShiftNumber nvarchar(60) NOT NULL,
  OpeningCash decimal(18,2) NOT NULL CONSTRAINT DF_ShiftSessions_OpeningCash DEFAULT 0,
  CountedCash decimal(18,2) NOT NULL CONSTRAINT DF_ShiftSessions_CountedCash DEFAULT 0,
  ExpectedCash decimal(18,2) NOT NULL CONSTRAINT DF_ShiftSessions_ExpectedCash DEFAULT 0,
  CashVariance decimal(18,2) NOT NULL CONSTRAINT DF_ShiftSessions_CashVariance DEFAULT 0,
  TotalSales decimal(18,2) NOT NULL CONSTRAINT DF_ShiftSessions_TotalSales DEFAULT 0,
  CashSales decimal(18,2) NOT NULL CONSTRAINT DF_ShiftSessions_CashSales DEFAULT 0,
  CardSales decimal(18,2) NOT NULL CONSTRAINT DF_ShiftSessions_CardSales DEFAULT 0,
  UpiSales decimal(18,2) NOT NULL CONSTRAINT DF_ShiftSessions_UpiSales DEFAULT 0,
  CreditSales decimal(18,2) NOT NULL CONSTRAINT DF_ShiftSessions_CreditSales DEFAULT 0,
  InvoiceCount int NOT NULL CONSTRAINT DF_ShiftSessions_InvoiceCount DEFAULT 0,
  OpenParkedBills int NOT NULL CONSTRAINT DF_ShiftSessions_OpenParkedBills DEFAULT 0,
  Notes nvarchar(1000) NULL,
  Status nvarchar(20) NOT NULL CONSTRAINT DF_ShiftSessions_Status DEFAULT N'Open',
  OpenedAt datetime2 NOT NULL CONSTRAINT DF_ShiftSessions_OpenedAt DEFAULT SYSUTCDATETIME(),
  ClosedAt datetime2 NULL,
  UpdatedAt datetime2 NOT NULL CONSTRAINT DF_ShiftSessions_UpdatedAt DEFAULT SYSUTCDATETIME(),
  CONSTRAINT FK_ShiftSessions_Outlets_OutletId FOREIGN KEY(OutletId) REFERENCES dbo.Outlets(Id)
 );
 CREATE INDEX IX_ShiftSessions_OutletId_Status ON dbo.ShiftSessions(OutletId,Status);
END;
IF OBJECT_ID(N'dbo.ShiftReconciliationLines',N'U') IS NULL
BEGIN
 CREATE TABLE dbo.ShiftReconciliationLines(
  Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_ShiftReconciliationLines PRIMARY KEY,
  ShiftSessionId int NOT NULL, ClientTenantId int NULL, OutletId int NOT NULL,
  PaymentMode nvarchar(40) NOT NULL,
  PaymentLabel nvarchar(80) NOT NULL CONSTRAINT DF_ShiftReconciliationLines_PaymentLabel DEFAULT N'',
  SystemAmount decimal(18,2) NOT NULL CONSTRAINT DF_ShiftReconciliationLines_SystemAmount DEFAULT 0,
  ManualAmount decimal(18,2) NOT NULL CONSTRAINT DF_ShiftReconciliationLines_ManualAmount DEFAULT 0,
  Difference decimal(18,2) NOT NULL CONSTRAINT DF_ShiftReconciliationLines_Difference DEFAULT 0,
  Note nvarchar(500) NOT NULL CONSTRAINT DF_ShiftReconciliationLines_Note DEFAULT N'',
  DisplayOrder int NOT NULL CONSTRAINT DF_ShiftReconciliationLines_DisplayOrder DEFAULT 0,
  CreatedAt datetime2 NOT NULL CONSTRAINT DF_ShiftReconciliationLines_CreatedAt DEFAULT SYSUTCDATETIME(),
  CONSTRAINT FK_ShiftReconciliationLines_ShiftSessions_ShiftSessionId FOREIGN KEY(ShiftSessionId) REFERENCES dbo.ShiftSessions(Id) ON DELETE CASCADE
 );
 CREATE INDEX IX_ShiftReconciliationLines_ShiftSessionId ON dbo.ShiftReconciliationLines(ShiftSessionId);
 CREATE INDEX IX_ShiftReconciliationLines_ClientTenantId_OutletId ON dbo.ShiftReconciliationLines(ClientTenantId,OutletId);
END;
IF OBJECT_ID(N'dbo.Invoices',N'U') IS NULL
BEGIN
 CREATE TABLE dbo.Invoices(
  Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_Invoices PRIMARY KEY,
  InvoiceNumber nvarchar(60) NOT NULL, ClientTenantId int NULL, OutletId int NULL, CustomerId int NULL,
  ServiceMode nvarchar(30) NOT NULL CONSTRAINT DF_Invoices_ServiceMode DEFAULT N'Counter Sale',
  InvoiceDate datetime2 NOT NULL CONSTRAINT DF_Invoices_InvoiceDate DEFAULT SYSUTCDATETIME(),
  SubTotal decimal(18,2) NOT NULL CONSTRAINT DF_Invoices_SubTotal DEFAULT 0,
  Discount decimal(18,2) NOT NULL CONSTRAINT DF_Invoices_Discount DEFAULT 0,
  CustomerGstin nvarchar(20) NOT NULL CONSTRAINT DF_Invoices_CustomerGstin DEFAULT N'',
  CustomerLegalName nvarchar(180) NOT NULL CONSTRAINT DF_Invoices_CustomerLegalName DEFAULT N'',
  PlaceOfSupply nvarchar(80) NOT NULL CONSTRAINT DF_Invoices_PlaceOfSupply DEFAULT N'',
  SupplierStateCode nvarchar(10) NOT NULL CONSTRAINT DF_Invoices_SupplierStateCode DEFAULT N'',
  PlaceOfSupplyStateCode nvarchar(10) NOT NULL CONSTRAINT DF_Invoices_PlaceOfSupplyStateCode DEFAULT N'',
  GstSchemaVersion int NOT NULL CONSTRAINT DF_Invoices_GstSchemaVersion DEFAULT 0,
  GstDocumentType nvarchar(30) NOT NULL CONSTRAINT DF_Invoices_GstDocumentType DEFAULT N'',
  GstSupplyType nvarchar(30) NOT NULL CONSTRAINT DF_Invoices_GstSupplyType DEFAULT N'',
  Tax decimal(18,2) NOT NULL CONSTRAINT DF_Invoices_Tax DEFAULT 0,
  CgstAmount decimal(18,2) NOT NULL CONSTRAINT DF_Invoices_CgstAmount DEFAULT 0,
  SgstAmount decimal(18,2) NOT NULL CONSTRAINT DF_Invoices_SgstAmount DEFAULT 0,
  UtgstAmount decimal(18,2) NOT NULL CONSTRAINT DF_Invoices_UtgstAmount DEFAULT 0,
  IgstAmount decimal(18,2) NOT NULL CONSTRAINT DF_Invoices_IgstAmount DEFAULT 0,
  CessAmount decimal(18,2) NOT NULL CONSTRAINT DF_Invoices_CessAmount DEFAULT 0,
  GrandTotal decimal(18,2) NOT NULL CONSTRAINT DF_Invoices_GrandTotal DEFAULT 0,
  PaymentStatus int NOT NULL CONSTRAINT DF_Invoices_PaymentStatus DEFAULT 1,
  CreatedAt datetime2 NOT NULL CONSTRAINT DF_Invoices_CreatedAt DEFAULT SYSUTCDATETIME(),
  CONSTRAINT FK_Invoices_Outlets_OutletId FOREIGN KEY(OutletId) REFERENCES dbo.Outlets(Id),
  CONSTRAINT FK_Invoices_Customers_CustomerId FOREIGN KEY(CustomerId) REFERENCES dbo.Customers(Id)
 );
 CREATE UNIQUE INDEX IX_Invoices_InvoiceNumber ON dbo.Invoices(InvoiceNumber);
 CREATE INDEX IX_Invoices_OutletId_InvoiceDate ON dbo.Invoices(OutletId,InvoiceDate);
 CREATE INDEX IX_Invoices_CustomerId ON dbo.Invoices(CustomerId);
END;
IF OBJECT_ID(N'dbo.InvoiceItems',N'U') IS NULL
BEGIN
 CREATE TABLE dbo.InvoiceItems(
  Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_InvoiceItems PRIMARY KEY,
  InvoiceId int NOT NULL, ProductId int NOT NULL, ProductVariantId int NULL,
  Quantity int NOT NULL, UnitPrice decimal(18,2) NOT NULL,
  Discount decimal(18,2) NOT NULL CONSTRAINT DF_InvoiceItems_Discount DEFAULT 0,
  HsnCode nvarchar(20) NULL,
  TaxableAmount decimal(18,2) NOT NULL CONSTRAINT DF_InvoiceItems_TaxableAmount DEFAULT 0,
  CgstRate decimal(18,2) NOT NULL CONSTRAINT DF_InvoiceItems_CgstRate DEFAULT 0,
  CgstAmount decimal(18,2) NOT NULL CONSTRAINT DF_InvoiceItems_CgstAmount DEFAULT 0,
  SgstRate decimal(18,2) NOT NULL CONSTRAINT DF_InvoiceItems_SgstRate DEFAULT 0,
  SgstAmount decimal(18,2) NOT NULL CONSTRAINT DF_InvoiceItems_SgstAmount DEFAULT 0,
  UtgstRate decimal(18,2) NOT NULL CONSTRAINT DF_InvoiceItems_UtgstRate DEFAULT 0,
  UtgstAmount decimal(18,2) NOT NULL CONSTRAINT DF_InvoiceItems_UtgstAmount DEFAULT 0,
  IgstRate decimal(18,2) NOT NULL CONSTRAINT DF_InvoiceItems_IgstRate DEFAULT 0,
  IgstAmount decimal(18,2) NOT NULL CONSTRAINT DF_InvoiceItems_IgstAmount DEFAULT 0,
  CessRate decimal(18,2) NOT NULL CONSTRAINT DF_InvoiceItems_CessRate DEFAULT 0,
  CessAmount decimal(18,2) NOT NULL CONSTRAINT DF_InvoiceItems_CessAmount DEFAULT 0,
  LineTotal decimal(18,2) NOT NULL,
  SalesCommissionPercent decimal(18,2) NOT NULL CONSTRAINT DF_InvoiceItems_SalesCommissionPercent DEFAULT 0,
  CommissionEligibleAmount decimal(18,2) NOT NULL CONSTRAINT DF_InvoiceItems_CommissionEligibleAmount DEFAULT 0,
  SalesCommissionAmount decimal(18,2) NOT NULL CONSTRAINT DF_InvoiceItems_SalesCommissionAmount DEFAULT 0,
  CONSTRAINT FK_InvoiceItems_Invoices_InvoiceId FOREIGN KEY(InvoiceId) REFERENCES dbo.Invoices(Id) ON DELETE CASCADE,
  CONSTRAINT FK_InvoiceItems_Products_ProductId FOREIGN KEY(ProductId) REFERENCES dbo.Products(Id),
  CONSTRAINT FK_InvoiceItems_ProductVariants_ProductVariantId FOREIGN KEY(ProductVariantId) REFERENCES dbo.ProductVariants(Id)
 );
 CREATE INDEX IX_InvoiceItems_InvoiceId ON dbo.InvoiceItems(InvoiceId);
 CREATE INDEX IX_InvoiceItems_ProductId ON dbo.InvoiceItems(ProductId);
 CREATE INDEX IX_InvoiceItems_ProductVariantId ON dbo.InvoiceItems(ProductVariantId);
END;
IF OBJECT_ID(N'dbo.Payments',N'U') IS NULL
BEGIN
 CREATE TABLE dbo.Payments(
  Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_Payments PRIMARY KEY,
  InvoiceId int NOT NULL,
  PaymentDate datetime2 NOT NULL CONSTRAINT DF_Payments_PaymentDate DEFAULT SYSUTCDATETIME(),
  Amount decimal(18,2) NOT NULL, Method int NOT NULL, ReferenceNumber nvarchar(120) NULL,
  CONSTRAINT FK_Payments_Invoices_InvoiceId FOREIGN KEY(InvoiceId) REFERENCES dbo.Invoices(Id) ON DELETE CASCADE
 );
 CREATE INDEX IX_Payments_InvoiceId ON dbo.Payments(InvoiceId);
END;");

        // ParkedBills.Id is a uniqueidentifier with no default, so each insert supplies the Guid,
        // and ExpiresAt, StartedAt, ParkedAt and UpdatedAt must be given as well. The recall and
        // removal columns are all nullable, with user and staff Ids kept side by side. Items of a
        // parked bill or a table order are deleted with their parent. A dining table with any
        // orders cannot be deleted, and the customer key restricts too. Item notes default to
        // Regular, and a table-order note holds at most 80 characters, against 250 for a parked
        // item. TableOrders.ClosedAt stays null until set.
        migrationBuilder.Sql(@"IF OBJECT_ID(N'dbo.ParkedBills',N'U') IS NULL
BEGIN
 CREATE TABLE dbo.ParkedBills(
  Id uniqueidentifier NOT NULL CONSTRAINT PK_ParkedBills PRIMARY KEY,
  ClientTenantId int NULL, OutletId int NOT NULL,
  Status nvarchar(20) NOT NULL CONSTRAINT DF_ParkedBills_Status DEFAULT N'Open',
  Token nvarchar(40) NOT NULL, CustomerId int NULL,
  CustomerNameSnapshot nvarchar(140) NOT NULL CONSTRAINT DF_ParkedBills_CustomerNameSnapshot DEFAULT N'',
  ServiceMode nvarchar(30) NOT NULL CONSTRAINT DF_ParkedBills_ServiceMode DEFAULT N'Dine In',
  AssignedTo nvarchar(60) NOT NULL CONSTRAINT DF_ParkedBills_AssignedTo DEFAULT N'',
  HoldReason nvarchar(250) NOT NULL CONSTRAINT DF_ParkedBills_HoldReason DEFAULT N'',
  HeldByUserId int NULL, HeldByStaffUserId int NULL,
  HeldByName nvarchar(120) NOT NULL CONSTRAINT DF_ParkedBills_HeldByName DEFAULT N'',
  ExpiresAt datetime2 NOT NULL,
  RecalledByUserId int NULL, RecalledByStaffUserId int NULL, RecalledByName nvarchar(120) NULL, RecalledAt datetime2 NULL,
  RemovedByUserId int NULL, RemovedByStaffUserId int NULL, RemovedByName nvarchar(120) NULL, RemovedAt datetime2 NULL,
  Discount decimal(18,2) NOT NULL CONSTRAINT DF_ParkedBills_Discount DEFAULT 0,
  Tax decimal(18,2) NOT NULL CONSTRAINT DF_ParkedBills_Tax DEFAULT 0,
  AmountPaid decimal(18,2) NOT NULL CONSTRAINT DF_ParkedBills_AmountPaid DEFAULT 0,
  PaymentMethod int NOT NULL CONSTRAINT DF_ParkedBills_PaymentMethod DEFAULT 1,
  StartedAt datetime2 NOT NULL, ParkedAt datetime2 NOT NULL, UpdatedAt datetime2 NOT NULL,
  CONSTRAINT FK_ParkedBills_Customers_CustomerId FOREIGN KEY(CustomerId) REFERENCES dbo.Customers(Id)
 );
 CREATE INDEX IX_ParkedBills_OutletId_Status ON dbo.ParkedBills(OutletId,Status);
 CREATE INDEX IX_ParkedBills_CustomerId ON dbo.ParkedBills(CustomerId);
END;
IF OBJECT_ID(N'dbo.ParkedBillItems',N'U') IS NULL
BEGIN
 CREATE TABLE dbo.ParkedBillItems(
  Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_ParkedBillItems PRIMARY KEY,
  ParkedBillId uniqueidentifier NOT NULL, ProductId int NOT NULL, ProductVariantId int NULL,
  Quantity int NOT NULL, UnitPrice decimal(18,2) NOT NULL,
  Note nvarchar(250) NOT NULL CONSTRAINT DF_ParkedBillItems_Note DEFAULT N'Regular',
  CONSTRAINT FK_ParkedBillItems_ParkedBills_ParkedBillId FOREIGN KEY(ParkedBillId) REFERENCES dbo.ParkedBills(Id) ON DELETE CASCADE,
  CONSTRAINT FK_ParkedBillItems_Products_ProductId FOREIGN KEY(ProductId) REFERENCES dbo.Products(Id),
  CONSTRAINT FK_ParkedBillItems_ProductVariants_ProductVariantId FOREIGN KEY(ProductVariantId) REFERENCES dbo.ProductVariants(Id)
 );
 CREATE INDEX IX_ParkedBillItems_ParkedBillId ON dbo.ParkedBillItems(ParkedBillId);
 CREATE INDEX IX_ParkedBillItems_ProductId ON dbo.ParkedBillItems(ProductId);
 CREATE INDEX IX_ParkedBillItems_ProductVariantId ON dbo.ParkedBillItems(ProductVariantId);
END;
IF OBJECT_ID(N'dbo.TableOrders',N'U') IS NULL
BEGIN
 CREATE TABLE dbo.TableOrders(
  Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_TableOrders PRIMARY KEY,
  DiningTableId int NOT NULL, Token nvarchar(40) NOT NULL, CustomerId int NULL,
  ServiceMode nvarchar(30) NOT NULL CONSTRAINT DF_TableOrders_ServiceMode DEFAULT N'Dine In',
  AssignedTo nvarchar(60) NOT NULL CONSTRAINT DF_TableOrders_AssignedTo DEFAULT N'',
  Discount decimal(18,2) NOT NULL CONSTRAINT DF_TableOrders_Discount DEFAULT 0,
  Tax decimal(18,2) NOT NULL CONSTRAINT DF_TableOrders_Tax DEFAULT 0,
  AmountPaid decimal(18,2) NOT NULL CONSTRAINT DF_TableOrders_AmountPaid DEFAULT 0,
  StartedAt datetime2 NOT NULL, UpdatedAt datetime2 NOT NULL, ClosedAt datetime2 NULL,
  CONSTRAINT FK_TableOrders_DiningTables_DiningTableId FOREIGN KEY(DiningTableId) REFERENCES dbo.DiningTables(Id)
 );
 CREATE INDEX IX_TableOrders_DiningTableId ON dbo.TableOrders(DiningTableId);
END;
IF OBJECT_ID(N'dbo.TableOrderItems',N'U') IS NULL
BEGIN
 CREATE TABLE dbo.TableOrderItems(
  Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_TableOrderItems PRIMARY KEY,
  TableOrderId int NOT NULL, ProductId int NOT NULL, ProductVariantId int NULL,
  Quantity int NOT NULL, UnitPrice decimal(18,2) NOT NULL,
  Note nvarchar(80) NOT NULL CONSTRAINT DF_TableOrderItems_Note DEFAULT N'Regular',
  CONSTRAINT FK_TableOrderItems_TableOrders_TableOrderId FOREIGN KEY(TableOrderId) REFERENCES dbo.TableOrders(Id) ON DELETE CASCADE,
  CONSTRAINT FK_TableOrderItems_Products_ProductId FOREIGN KEY(ProductId) REFERENCES dbo.Products(Id),
  CONSTRAINT FK_TableOrderItems_ProductVariants_ProductVariantId FOREIGN KEY(ProductVariantId) REFERENCES dbo.ProductVariants(Id)
 );
 CREATE INDEX IX_TableOrderItems_TableOrderId ON dbo.TableOrderItems(TableOrderId);
 CREATE INDEX IX_TableOrderItems_ProductId ON dbo.TableOrderItems(ProductId);
 CREATE INDEX IX_TableOrderItems_ProductVariantId ON dbo.TableOrderItems(ProductVariantId);
END;");

        // Purchase lines store name, variant, barcode and category text in their own snapshot
        // columns, so renaming a product later leaves the document's text as it was. GRN and
        // purchase order numbers are unique across the database. Each header's lines cascade with
        // it. A purchase return restricts its goods receipt note, however, so a receipt with any
        // return cannot be deleted. A GRN refers to an order only through the PurchaseOrderNumber
        // text and the HasPurchaseOrder flag. Return lines index GoodsReceiptNoteLineId so that
        // returns against one receipt line can be found.
        migrationBuilder.Sql(@"IF OBJECT_ID(N'dbo.GoodsReceiptNotes',N'U') IS NULL
BEGIN
 CREATE TABLE dbo.GoodsReceiptNotes(
  Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_GoodsReceiptNotes PRIMARY KEY,
  ClientTenantId int NULL, GrnNumber nvarchar(60) NOT NULL, OutletId int NOT NULL, SupplierId int NOT NULL,
  SupplierInvoiceNumber nvarchar(60) NOT NULL CONSTRAINT DF_GoodsReceiptNotes_SupplierInvoiceNumber DEFAULT N'',
  GrnDate datetime2 NOT NULL, SupplierInvoiceDate datetime2 NULL,
  HasPurchaseOrder bit NOT NULL CONSTRAINT DF_GoodsReceiptNotes_HasPurchaseOrder DEFAULT 0,
  PurchaseOrderNumber nvarchar(60) NOT NULL CONSTRAINT DF_GoodsReceiptNotes_PurchaseOrderNumber DEFAULT N'',
  GstType nvarchar(30) NOT NULL CONSTRAINT DF_GoodsReceiptNotes_GstType DEFAULT N'CGST + SGST',
  SupplierStateCode nvarchar(10) NOT NULL CONSTRAINT DF_GoodsReceiptNotes_SupplierStateCode DEFAULT N'',
  RecipientStateCode nvarchar(10) NOT NULL CONSTRAINT DF_GoodsReceiptNotes_RecipientStateCode DEFAULT N'',
  ItcEligibility nvarchar(30) NOT NULL CONSTRAINT DF_GoodsReceiptNotes_ItcEligibility DEFAULT N'',
  GstSchemaVersion int NOT NULL CONSTRAINT DF_GoodsReceiptNotes_GstSchemaVersion DEFAULT 0,
  SubTotal decimal(18,2) NOT NULL CONSTRAINT DF_GoodsReceiptNotes_SubTotal DEFAULT 0,
  TaxTotal decimal(18,2) NOT NULL CONSTRAINT DF_GoodsReceiptNotes_TaxTotal DEFAULT 0,
  CgstAmount decimal(18,2) NOT NULL CONSTRAINT DF_GoodsReceiptNotes_CgstAmount DEFAULT 0,
  SgstAmount decimal(18,2) NOT NULL CONSTRAINT DF_GoodsReceiptNotes_SgstAmount DEFAULT 0,
  UtgstAmount decimal(18,2) NOT NULL CONSTRAINT DF_GoodsReceiptNotes_UtgstAmount DEFAULT 0,
  IgstAmount decimal(18,2) NOT NULL CONSTRAINT DF_GoodsReceiptNotes_IgstAmount DEFAULT 0,
  CessAmount decimal(18,2) NOT NULL CONSTRAINT DF_GoodsReceiptNotes_CessAmount DEFAULT 0,
  DiscountTotal decimal(18,2) NOT NULL CONSTRAINT DF_GoodsReceiptNotes_DiscountTotal DEFAULT 0,
  OtherCharges decimal(18,2) NOT NULL CONSTRAINT DF_GoodsReceiptNotes_OtherCharges DEFAULT 0,
  RoundOff decimal(18,2) NOT NULL CONSTRAINT DF_GoodsReceiptNotes_RoundOff DEFAULT 0,
  GrandTotal decimal(18,2) NOT NULL CONSTRAINT DF_GoodsReceiptNotes_GrandTotal DEFAULT 0,
  AmountPaid decimal(18,2) NOT NULL CONSTRAINT DF_GoodsReceiptNotes_AmountPaid DEFAULT 0,
  Notes nvarchar(1000) NOT NULL CONSTRAINT DF_GoodsReceiptNotes_Notes DEFAULT N'',
  Status nvarchar(30) NOT NULL CONSTRAINT DF_GoodsReceiptNotes_Status DEFAULT N'Draft',
  CompletedAt datetime2 NULL,
  CreatedAt datetime2 NOT NULL CONSTRAINT DF_GoodsReceiptNotes_CreatedAt DEFAULT SYSUTCDATETIME(),
  UpdatedAt datetime2 NOT NULL CONSTRAINT DF_GoodsReceiptNotes_UpdatedAt DEFAULT SYSUTCDATETIME(),
  CONSTRAINT FK_GoodsReceiptNotes_Outlets_OutletId FOREIGN KEY(OutletId) REFERENCES dbo.Outlets(Id),
  CONSTRAINT FK_GoodsReceiptNotes_Suppliers_SupplierId FOREIGN KEY(SupplierId) REFERENCES dbo.Suppliers(Id)
 );
 CREATE UNIQUE INDEX IX_GoodsReceiptNotes_GrnNumber ON dbo.GoodsReceiptNotes(GrnNumber);
 CREATE INDEX IX_GoodsReceiptNotes_OutletId ON dbo.GoodsReceiptNotes(OutletId);
 CREATE INDEX IX_GoodsReceiptNotes_SupplierId ON dbo.GoodsReceiptNotes(SupplierId);
END;
IF OBJECT_ID(N'dbo.GoodsReceiptNoteLines',N'U') IS NULL
BEGIN
 CREATE TABLE dbo.GoodsReceiptNoteLines(
  Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_GoodsReceiptNoteLines PRIMARY KEY,
  GoodsReceiptNoteId int NOT NULL, ProductId int NOT NULL, ProductVariantId int NULL,
  ProductNameSnapshot nvarchar(240) NOT NULL CONSTRAINT DF_GoodsReceiptNoteLines_ProductNameSnapshot DEFAULT N'',
  VariantNameSnapshot nvarchar(160) NOT NULL CONSTRAINT DF_GoodsReceiptNoteLines_VariantNameSnapshot DEFAULT N'',
  BarcodeSnapshot nvarchar(64) NOT NULL CONSTRAINT DF_GoodsReceiptNoteLines_BarcodeSnapshot DEFAULT N'',
  HsnCode nvarchar(20) NOT NULL CONSTRAINT DF_GoodsReceiptNoteLines_HsnCode DEFAULT N'',
  Mrp decimal(18,2) NOT NULL CONSTRAINT DF_GoodsReceiptNoteLines_Mrp DEFAULT 0,
  CostPriceExcludingTax decimal(18,2) NOT NULL CONSTRAINT DF_GoodsReceiptNoteLines_CostPriceExcludingTax DEFAULT 0,
  CostPriceIncludingTax decimal(18,2) NOT NULL CONSTRAINT DF_GoodsReceiptNoteLines_CostPriceIncludingTax DEFAULT 0,
  SellingPrice decimal(18,2) NOT NULL CONSTRAINT DF_GoodsReceiptNoteLines_SellingPrice DEFAULT 0,
  TaxRate decimal(18,2) NOT NULL CONSTRAINT DF_GoodsReceiptNoteLines_TaxRate DEFAULT 0,
  TaxableAmount decimal(18,2) NOT NULL CONSTRAINT DF_GoodsReceiptNoteLines_TaxableAmount DEFAULT 0,
  TaxAmount decimal(18,2) NOT NULL CONSTRAINT DF_GoodsReceiptNoteLines_TaxAmount DEFAULT 0,
  CgstAmount decimal(18,2) NOT NULL CONSTRAINT DF_GoodsReceiptNoteLines_CgstAmount DEFAULT 0,
  SgstAmount decimal(18,2) NOT NULL CONSTRAINT DF_GoodsReceiptNoteLines_SgstAmount DEFAULT 0,
  UtgstAmount decimal(18,2) NOT NULL CONSTRAINT DF_GoodsReceiptNoteLines_UtgstAmount DEFAULT 0,
  IgstAmount decimal(18,2) NOT NULL CONSTRAINT DF_GoodsReceiptNoteLines_IgstAmount DEFAULT 0,
  CessAmount decimal(18,2) NOT NULL CONSTRAINT DF_GoodsReceiptNoteLines_CessAmount DEFAULT 0,
  DiscountAmount decimal(18,2) NOT NULL CONSTRAINT DF_GoodsReceiptNoteLines_DiscountAmount DEFAULT 0,
  QuantityReceived int NOT NULL,
  FreeQuantity int NOT NULL CONSTRAINT DF_GoodsReceiptNoteLines_FreeQuantity DEFAULT 0,
  BatchNumber nvarchar(80) NOT NULL CONSTRAINT DF_GoodsReceiptNoteLines_BatchNumber DEFAULT N'',
  ExpiryDate datetime2 NULL, LineTotal decimal(18,2) NOT NULL,
  CONSTRAINT FK_GoodsReceiptNoteLines_GoodsReceiptNotes_GoodsReceiptNoteId FOREIGN KEY(GoodsReceiptNoteId) REFERENCES dbo.GoodsReceiptNotes(Id) ON DELETE CASCADE,
  CONSTRAINT FK_GoodsReceiptNoteLines_Products_ProductId FOREIGN KEY(ProductId) REFERENCES dbo.Products(Id),
  CONSTRAINT FK_GoodsReceiptNoteLines_ProductVariants_ProductVariantId FOREIGN KEY(ProductVariantId) REFERENCES dbo.ProductVariants(Id)
 );
 CREATE INDEX IX_GoodsReceiptNoteLines_GoodsReceiptNoteId ON dbo.GoodsReceiptNoteLines(GoodsReceiptNoteId);
 CREATE INDEX IX_GoodsReceiptNoteLines_ProductId ON dbo.GoodsReceiptNoteLines(ProductId);
 CREATE INDEX IX_GoodsReceiptNoteLines_ProductVariantId ON dbo.GoodsReceiptNoteLines(ProductVariantId);
END;
IF OBJECT_ID(N'dbo.PurchaseOrders',N'U') IS NULL
BEGIN
 CREATE TABLE dbo.PurchaseOrders(
  Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_PurchaseOrders PRIMARY KEY,
  ClientTenantId int NULL, OutletId int NOT NULL, SupplierId int NOT NULL,
  PurchaseOrderNumber nvarchar(60) NOT NULL, OrderDate datetime2 NOT NULL,
  Status nvarchar(30) NOT NULL CONSTRAINT DF_PurchaseOrders_Status DEFAULT N'Draft',
  Notes nvarchar(1000) NOT NULL CONSTRAINT DF_PurchaseOrders_Notes DEFAULT N'',
  SubTotal decimal(18,2) NOT NULL CONSTRAINT DF_PurchaseOrders_SubTotal DEFAULT 0,
  EstimatedTotal decimal(18,2) NOT NULL CONSTRAINT DF_PurchaseOrders_EstimatedTotal DEFAULT 0,
  CreatedAt datetime2 NOT NULL CONSTRAINT DF_PurchaseOrders_CreatedAt DEFAULT SYSUTCDATETIME(),
  UpdatedAt datetime2 NOT NULL CONSTRAINT DF_PurchaseOrders_UpdatedAt DEFAULT SYSUTCDATETIME(),
  CONSTRAINT FK_PurchaseOrders_Outlets_OutletId FOREIGN KEY(OutletId) REFERENCES dbo.Outlets(Id),
  CONSTRAINT FK_PurchaseOrders_Suppliers_SupplierId FOREIGN KEY(SupplierId) REFERENCES dbo.Suppliers(Id)
 );
 CREATE UNIQUE INDEX IX_PurchaseOrders_PurchaseOrderNumber ON dbo.PurchaseOrders(PurchaseOrderNumber);
 CREATE INDEX IX_PurchaseOrders_OutletId ON dbo.PurchaseOrders(OutletId);
 CREATE INDEX IX_PurchaseOrders_SupplierId ON dbo.PurchaseOrders(SupplierId);
END;
IF OBJECT_ID(N'dbo.PurchaseOrderLines',N'U') IS NULL
BEGIN
 CREATE TABLE dbo.PurchaseOrderLines(
  Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_PurchaseOrderLines PRIMARY KEY,
  PurchaseOrderId int NOT NULL, ProductId int NOT NULL, ProductVariantId int NULL,
  ProductNameSnapshot nvarchar(240) NOT NULL CONSTRAINT DF_PurchaseOrderLines_ProductNameSnapshot DEFAULT N'',
  VariantNameSnapshot nvarchar(160) NOT NULL CONSTRAINT DF_PurchaseOrderLines_VariantNameSnapshot DEFAULT N'',
  BarcodeSnapshot nvarchar(64) NOT NULL CONSTRAINT DF_PurchaseOrderLines_BarcodeSnapshot DEFAULT N'',
  CategoryNameSnapshot nvarchar(100) NOT NULL CONSTRAINT DF_PurchaseOrderLines_CategoryNameSnapshot DEFAULT N'',
  CurrentStock int NOT NULL CONSTRAINT DF_PurchaseOrderLines_CurrentStock DEFAULT 0,
  ReorderLevel int NOT NULL CONSTRAINT DF_PurchaseOrderLines_ReorderLevel DEFAULT 0,
  SuggestedQuantity int NOT NULL, UnitCost decimal(18,2) NOT NULL, LineTotal decimal(18,2) NOT NULL,
  CONSTRAINT FK_PurchaseOrderLines_PurchaseOrders_PurchaseOrderId FOREIGN KEY(PurchaseOrderId) REFERENCES dbo.PurchaseOrders(Id) ON DELETE CASCADE,
  CONSTRAINT FK_PurchaseOrderLines_Products_ProductId FOREIGN KEY(ProductId) REFERENCES dbo.Products(Id),
  CONSTRAINT FK_PurchaseOrderLines_ProductVariants_ProductVariantId FOREIGN KEY(ProductVariantId) REFERENCES dbo.ProductVariants(Id)
 );
 CREATE INDEX IX_PurchaseOrderLines_PurchaseOrderId ON dbo.PurchaseOrderLines(PurchaseOrderId);
 CREATE INDEX IX_PurchaseOrderLines_ProductId ON dbo.PurchaseOrderLines(ProductId);
 CREATE INDEX IX_PurchaseOrderLines_ProductVariantId ON dbo.PurchaseOrderLines(ProductVariantId);
END;
IF OBJECT_ID(N'dbo.PurchaseReturns',N'U') IS NULL
BEGIN
 CREATE TABLE dbo.PurchaseReturns(
  Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_PurchaseReturns PRIMARY KEY,
  ClientTenantId int NULL, GoodsReceiptNoteId int NOT NULL, OutletId int NOT NULL, SupplierId int NOT NULL,
  ReturnNumber nvarchar(60) NOT NULL, ReturnDate datetime2 NOT NULL,
  Reason nvarchar(500) NOT NULL CONSTRAINT DF_PurchaseReturns_Reason DEFAULT N'',
  Notes nvarchar(1000) NOT NULL CONSTRAINT DF_PurchaseReturns_Notes DEFAULT N'',
  ItemCount int NOT NULL CONSTRAINT DF_PurchaseReturns_ItemCount DEFAULT 0,
  TotalAmount decimal(18,2) NOT NULL CONSTRAINT DF_PurchaseReturns_TotalAmount DEFAULT 0,
  CreatedAt datetime2 NOT NULL CONSTRAINT DF_PurchaseReturns_CreatedAt DEFAULT SYSUTCDATETIME(),
  CONSTRAINT FK_PurchaseReturns_GoodsReceiptNotes_GoodsReceiptNoteId FOREIGN KEY(GoodsReceiptNoteId) REFERENCES dbo.GoodsReceiptNotes(Id),
  CONSTRAINT FK_PurchaseReturns_Outlets_OutletId FOREIGN KEY(OutletId) REFERENCES dbo.Outlets(Id),
  CONSTRAINT FK_PurchaseReturns_Suppliers_SupplierId FOREIGN KEY(SupplierId) REFERENCES dbo.Suppliers(Id)
 );
 CREATE INDEX IX_PurchaseReturns_GoodsReceiptNoteId ON dbo.PurchaseReturns(GoodsReceiptNoteId);
 CREATE INDEX IX_PurchaseReturns_OutletId ON dbo.PurchaseReturns(OutletId);
 CREATE INDEX IX_PurchaseReturns_SupplierId ON dbo.PurchaseReturns(SupplierId);
END;
IF OBJECT_ID(N'dbo.PurchaseReturnLines',N'U') IS NULL
BEGIN
 CREATE TABLE dbo.PurchaseReturnLines(
  Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_PurchaseReturnLines PRIMARY KEY,
  PurchaseReturnId int NOT NULL, GoodsReceiptNoteLineId int NOT NULL, ProductId int NOT NULL, ProductVariantId int NULL,
  ProductNameSnapshot nvarchar(240) NOT NULL CONSTRAINT DF_PurchaseReturnLines_ProductNameSnapshot DEFAULT N'',
  VariantNameSnapshot nvarchar(160) NOT NULL CONSTRAINT DF_PurchaseReturnLines_VariantNameSnapshot DEFAULT N'',
  QuantityReturned int NOT NULL, UnitCost decimal(18,2) NOT NULL, LineTotal decimal(18,2) NOT NULL,
  CONSTRAINT FK_PurchaseReturnLines_PurchaseReturns_PurchaseReturnId FOREIGN KEY(PurchaseReturnId) REFERENCES dbo.PurchaseReturns(Id) ON DELETE CASCADE
 );
 CREATE INDEX IX_PurchaseReturnLines_PurchaseReturnId ON dbo.PurchaseReturnLines(PurchaseReturnId);
 CREATE INDEX IX_PurchaseReturnLines_GoodsReceiptNoteLineId ON dbo.PurchaseReturnLines(GoodsReceiptNoteLineId);
END;");

        // Expenses carry an IsDeleted flag and print routes a DeletedAt time. An expense has one
        // nullable OutletId plus OutletIdsCsv, a text column of up to 400 characters. The print
        // tables have no foreign keys, so they never block deleting an outlet. PrintBridgeStatuses
        // allows one row per bridge name per tenant. Because a SQL Server unique index treats
        // NULLs as equal, only one null-tenant row per name fits. PrintJobs is indexed by tenant,
        // outlet and Status for fetching jobs by state, and Attempts starts at 0.
        migrationBuilder.Sql(@"IF OBJECT_ID(N'dbo.OperatingExpenses',N'U') IS NULL
BEGIN
 CREATE TABLE dbo.OperatingExpenses(
  Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_OperatingExpenses PRIMARY KEY,
  ClientTenantId int NULL, OutletId int NULL,
  OutletIdsCsv nvarchar(400) NOT NULL CONSTRAINT DF_OperatingExpenses_OutletIdsCsv DEFAULT N'',
  ExpenseDate datetime2 NOT NULL, Category nvarchar(80) NOT NULL,
  Description nvarchar(500) NOT NULL CONSTRAINT DF_OperatingExpenses_Description DEFAULT N'',
  VendorName nvarchar(160) NOT NULL CONSTRAINT DF_OperatingExpenses_VendorName DEFAULT N'',
  PaymentMethod nvarchar(30) NOT NULL CONSTRAINT DF_OperatingExpenses_PaymentMethod DEFAULT N'Cash',
  Amount decimal(18,2) NOT NULL,
  TaxAmount decimal(18,2) NOT NULL CONSTRAINT DF_OperatingExpenses_TaxAmount DEFAULT 0,
  ReferenceNumber nvarchar(120) NOT NULL CONSTRAINT DF_OperatingExpenses_ReferenceNumber DEFAULT N'',
  Notes nvarchar(1000) NOT NULL CONSTRAINT DF_OperatingExpenses_Notes DEFAULT N'',
  IsRecurring bit NOT NULL CONSTRAINT DF_OperatingExpenses_IsRecurring DEFAULT 0,
  IsDeleted bit NOT NULL CONSTRAINT DF_OperatingExpenses_IsDeleted DEFAULT 0,
  CreatedAt datetime2 NOT NULL CONSTRAINT DF_OperatingExpenses_CreatedAt DEFAULT SYSUTCDATETIME(),
  UpdatedAt datetime2 NOT NULL CONSTRAINT DF_OperatingExpenses_UpdatedAt DEFAULT SYSUTCDATETIME(),
  CONSTRAINT FK_OperatingExpenses_Outlets_OutletId FOREIGN KEY(OutletId) REFERENCES dbo.Outlets(Id)
 );
 CREATE INDEX IX_OperatingExpenses_ClientTenantId_ExpenseDate ON dbo.OperatingExpenses(ClientTenantId,ExpenseDate);
 CREATE INDEX IX_OperatingExpenses_OutletId ON dbo.OperatingExpenses(OutletId);
END;
IF OBJECT_ID(N'dbo.PrintRoutes',N'U') IS NULL
BEGIN
 CREATE TABLE dbo.PrintRoutes(
  Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_PrintRoutes PRIMARY KEY,
  ClientTenantId int NULL, OutletId int NULL, RouteName nvarchar(120) NOT NULL,
  PrintType nvarchar(40) NOT NULL CONSTRAINT DF_PrintRoutes_PrintType DEFAULT N'Bill',
  ServiceMode nvarchar(40) NOT NULL CONSTRAINT DF_PrintRoutes_ServiceMode DEFAULT N'All',
  StationName nvarchar(80) NOT NULL CONSTRAINT DF_PrintRoutes_StationName DEFAULT N'',
  CounterName nvarchar(80) NOT NULL CONSTRAINT DF_PrintRoutes_CounterName DEFAULT N'',
  CategoryIdsCsv nvarchar(500) NOT NULL CONSTRAINT DF_PrintRoutes_CategoryIdsCsv DEFAULT N'',
  DeviceAlias nvarchar(120) NOT NULL CONSTRAINT DF_PrintRoutes_DeviceAlias DEFAULT N'',
  PrinterName nvarchar(160) NOT NULL CONSTRAINT DF_PrintRoutes_PrinterName DEFAULT N'',
  ConnectionType nvarchar(40) NOT NULL CONSTRAINT DF_PrintRoutes_ConnectionType DEFAULT N'System',
  Address nvarchar(250) NOT NULL CONSTRAINT DF_PrintRoutes_Address DEFAULT N'',
  Copies int NOT NULL CONSTRAINT DF_PrintRoutes_Copies DEFAULT 1,
  IsDefault bit NOT NULL CONSTRAINT DF_PrintRoutes_IsDefault DEFAULT 0,
  IsActive bit NOT NULL CONSTRAINT DF_PrintRoutes_IsActive DEFAULT 1,
  CreatedAt datetime2 NOT NULL CONSTRAINT DF_PrintRoutes_CreatedAt DEFAULT SYSUTCDATETIME(),
  UpdatedAt datetime2 NULL, DeletedAt datetime2 NULL
 );
 CREATE INDEX IX_PrintRoutes_ClientTenantId_OutletId ON dbo.PrintRoutes(ClientTenantId,OutletId);
END;
IF OBJECT_ID(N'dbo.PrintJobs',N'U') IS NULL
BEGIN
 CREATE TABLE dbo.PrintJobs(
  Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_PrintJobs PRIMARY KEY,
  ClientTenantId int NULL, OutletId int NULL, PrintRouteId int NULL,
  PrintType nvarchar(40) NOT NULL,
  Title nvarchar(160) NOT NULL CONSTRAINT DF_PrintJobs_Title DEFAULT N'',
  HtmlContent nvarchar(max) NOT NULL CONSTRAINT DF_PrintJobs_HtmlContent DEFAULT N'',
  TextContent nvarchar(max) NOT NULL CONSTRAINT DF_PrintJobs_TextContent DEFAULT N'',
  ReferenceNumber nvarchar(120) NOT NULL CONSTRAINT DF_PrintJobs_ReferenceNumber DEFAULT N'',
  TableCode nvarchar(30) NOT NULL CONSTRAINT DF_PrintJobs_TableCode DEFAULT N'',
  Token nvarchar(40) NOT NULL CONSTRAINT DF_PrintJobs_Token DEFAULT N'',
  IdempotencyKey nvarchar(120) NOT NULL CONSTRAINT DF_PrintJobs_IdempotencyKey DEFAULT N'',
  Status nvarchar(40) NOT NULL,
  Message nvarchar(500) NOT NULL CONSTRAINT DF_PrintJobs_Message DEFAULT N'',
  DispatchTarget nvarchar(250) NOT NULL CONSTRAINT DF_PrintJobs_DispatchTarget DEFAULT N'',
  Copies int NOT NULL CONSTRAINT DF_PrintJobs_Copies DEFAULT 1,
  Attempts int NOT NULL CONSTRAINT DF_PrintJobs_Attempts DEFAULT 0,
  CreatedAt datetime2 NOT NULL CONSTRAINT DF_PrintJobs_CreatedAt DEFAULT SYSUTCDATETIME(),
  UpdatedAt datetime2 NOT NULL CONSTRAINT DF_PrintJobs_UpdatedAt DEFAULT SYSUTCDATETIME(),
  PrintedAt datetime2 NULL, FailedAt datetime2 NULL
 );
 CREATE INDEX IX_PrintJobs_ClientTenantId_OutletId_Status ON dbo.PrintJobs(ClientTenantId,OutletId,Status);
END;
IF OBJECT_ID(N'dbo.PrintBridgeStatuses',N'U') IS NULL
BEGIN
 CREATE TABLE dbo.PrintBridgeStatuses(
  Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_PrintBridgeStatuses PRIMARY KEY,
  ClientTenantId int NULL, OutletId int NULL, BridgeName nvarchar(120) NOT NULL,
  MachineName nvarchar(120) NOT NULL CONSTRAINT DF_PrintBridgeStatuses_MachineName DEFAULT N'',
  ApiBaseUrl nvarchar(250) NOT NULL CONSTRAINT DF_PrintBridgeStatuses_ApiBaseUrl DEFAULT N'',
  Mode nvarchar(20) NOT NULL CONSTRAINT DF_PrintBridgeStatuses_Mode DEFAULT N'',
  LocalPrintersCsv nvarchar(2000) NOT NULL CONSTRAINT DF_PrintBridgeStatuses_LocalPrintersCsv DEFAULT N'',
  AllowedTargetsCsv nvarchar(2000) NOT NULL CONSTRAINT DF_PrintBridgeStatuses_AllowedTargetsCsv DEFAULT N'',
  DefaultPrinterName nvarchar(160) NOT NULL CONSTRAINT DF_PrintBridgeStatuses_DefaultPrinterName DEFAULT N'',
  PollSeconds int NOT NULL CONSTRAINT DF_PrintBridgeStatuses_PollSeconds DEFAULT 5,
  IsOnline bit NOT NULL CONSTRAINT DF_PrintBridgeStatuses_IsOnline DEFAULT 0,
  Status nvarchar(40) NOT NULL CONSTRAINT DF_PrintBridgeStatuses_Status DEFAULT N'',
  AppVersion nvarchar(40) NOT NULL CONSTRAINT DF_PrintBridgeStatuses_AppVersion DEFAULT N'',
  LastError nvarchar(500) NOT NULL CONSTRAINT DF_PrintBridgeStatuses_LastError DEFAULT N'',
  CurrentJobId int NULL,
  CurrentTarget nvarchar(160) NOT NULL CONSTRAINT DF_PrintBridgeStatuses_CurrentTarget DEFAULT N'',
  LoggedInUserName nvarchar(120) NOT NULL CONSTRAINT DF_PrintBridgeStatuses_LoggedInUserName DEFAULT N'',
  Message nvarchar(500) NOT NULL CONSTRAINT DF_PrintBridgeStatuses_Message DEFAULT N'',
  StartedAt datetime2 NOT NULL CONSTRAINT DF_PrintBridgeStatuses_StartedAt DEFAULT SYSUTCDATETIME(),
  LastSeenAt datetime2 NOT NULL CONSTRAINT DF_PrintBridgeStatuses_LastSeenAt DEFAULT SYSUTCDATETIME(),
  StoppedAt datetime2 NULL
 );
 CREATE UNIQUE INDEX IX_PrintBridgeStatuses_ClientTenantId_BridgeName ON dbo.PrintBridgeStatuses(ClientTenantId,BridgeName);
END;");
    }

    /// <summary>
    /// Tables are dropped children first, so no foreign key blocks a drop.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)=>migrationBuilder.Sql(@"DROP TABLE IF EXISTS dbo.PrintBridgeStatuses;
DROP TABLE IF EXISTS dbo.PrintJobs;
DROP TABLE IF EXISTS dbo.PrintRoutes;
DROP TABLE IF EXISTS dbo.OperatingExpenses;
DROP TABLE IF EXISTS dbo.PurchaseReturnLines;
DROP TABLE IF EXISTS dbo.PurchaseReturns;
DROP TABLE IF EXISTS dbo.PurchaseOrderLines;
DROP TABLE IF EXISTS dbo.PurchaseOrders;
DROP TABLE IF EXISTS dbo.GoodsReceiptNoteLines;
DROP TABLE IF EXISTS dbo.GoodsReceiptNotes;
DROP TABLE IF EXISTS dbo.TableOrderItems;
DROP TABLE IF EXISTS dbo.TableOrders;
DROP TABLE IF EXISTS dbo.ParkedBillItems;
DROP TABLE IF EXISTS dbo.ParkedBills;
DROP TABLE IF EXISTS dbo.Payments;
DROP TABLE IF EXISTS dbo.InvoiceItems;
DROP TABLE IF EXISTS dbo.Invoices;
DROP TABLE IF EXISTS dbo.ShiftReconciliationLines;
DROP TABLE IF EXISTS dbo.ShiftSessions;
DROP TABLE IF EXISTS dbo.MenuProducts;
DROP TABLE IF EXISTS dbo.MenuCategories;
DROP TABLE IF EXISTS dbo.Menus;
DROP TABLE IF EXISTS dbo.DiningTables;
DROP TABLE IF EXISTS dbo.StockMovements;
DROP TABLE IF EXISTS dbo.InventoryAuditLogs;
DROP TABLE IF EXISTS dbo.ProductUoms;
DROP TABLE IF EXISTS dbo.ProductVariantNames;
DROP TABLE IF EXISTS dbo.ProductVariants;
DROP TABLE IF EXISTS dbo.Products;
DROP TABLE IF EXISTS dbo.Categories;
DROP TABLE IF EXISTS dbo.Suppliers;
DROP TABLE IF EXISTS dbo.Customers;
DROP TABLE IF EXISTS dbo.AppSettings;
DROP TABLE IF EXISTS dbo.Outlets;");
}
