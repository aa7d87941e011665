/*
 * Adds serial and batch stock tracking to the POS schema and installs two stored procedures that
 * move stock through it. Products gain a tracking mode and a warranty length, serial units and
 * batches get their own tenant and outlet scoped tables, and RetailInventoryAllocations gets a row
 * for each serial or batch slice that a sale takes or a return restores. usp_Retail_ReceiveStock
 * adds incoming stock, and usp_Retail_AllocateInvoiceLine consumes or restores it for one invoice
 * line. Both procedures pick their path from the @TrackingMode string passed in, not from the
 * Products column.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

namespace POS.Infrastructure.Migrations;

/// <summary>
/// The id in the Migration attribute, not the class name, is what EF Core records in its history
/// table and orders migrations by; PosDbContext is the context this migration belongs to.
/// </summary>
[DbContext(typeof(PosDbContext))][Migration("20260719223000_CompleteRetailWorkflows")]
public sealed class AddRetailTraceability:Migration
{
    /// <summary>
    /// Up sends three separate SQL batches, the schema first and then each procedure on its own,
    /// because CREATE OR ALTER PROCEDURE must be the first statement in its batch. Each schema step
    /// checks for its column, constraint, table or predicate before creating it, so the first batch
    /// can also run against a database that already has part of this schema.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The batch first sets the IsSuperAdmin session-context key to 1 on this connection. The
        // CHECK constraint goes through EXEC so its reference to TrackingMode is compiled only
        // after the ALTER that adds the column has run. Serial numbers are unique per tenant
        // across all outlets, and batch numbers per tenant, outlet, product and variant.
        // CK_RetailAllocation_Target lets an allocation point at exactly one serial with Quantity
        // 1 or one batch with a positive Quantity, and OriginalAllocationId links a Return row to
        // the Sale row it reverses. Row-level security predicates are added only when
        // TenantFoundationPolicy exists and the table has none yet.
        migrationBuilder.Sql("""
EXEC sys.sp_set_session_context @key=N'IsSuperAdmin',@value=1;
IF COL_LENGTH('dbo.Products','TrackingMode') IS NULL ALTER TABLE dbo.Products ADD TrackingMode nvarchar(20) NOT NULL CONSTRAINT DF_Products_TrackingMode DEFAULT N'None';
IF COL_LENGTH('dbo.Products','WarrantyMonths') IS NULL ALTER TABLE dbo.Products ADD WarrantyMonths int NOT NULL CONSTRAINT DF_Products_WarrantyMonths DEFAULT 0;
IF COL_LENGTH('dbo.GoodsReceiptNoteLines','SerialNumbersJson') IS NULL ALTER TABLE dbo.GoodsReceiptNoteLines ADD SerialNumbersJson nvarchar(max) NOT NULL CONSTRAINT DF_GrnLines_SerialNumbersJson DEFAULT N'[]';
IF NOT EXISTS(SELECT 1 FROM sys.check_constraints WHERE name=N'CK_Products_TrackingMode') EXEC(N'ALTER TABLE dbo.Products ADD CONSTRAINT CK_Products_TrackingMode CHECK(TrackingMode IN(N''None'',N''Serial'',N''Batch''))');

IF OBJECT_ID('dbo.ProductSerialItems','U') IS NULL
BEGIN
 CREATE TABLE dbo.ProductSerialItems(Id bigint IDENTITY PRIMARY KEY,ClientTenantId int NOT NULL,OutletId int NOT NULL,ProductId int NOT NULL,ProductVariantId int NULL,SerialNumber nvarchar(100) NOT NULL,Imei2 nvarchar(100) NOT NULL CONSTRAINT DF_Serial_Imei2 DEFAULT N'',Status nvarchar(20) NOT NULL CONSTRAINT DF_Serial_Status DEFAULT N'Available',WarrantyStartsAt datetime2 NULL,WarrantyEndsAt datetime2 NULL,SoldInvoiceItemId int NULL,CreatedAt datetime2 NOT NULL CONSTRAINT DF_Serial_Created DEFAULT SYSUTCDATETIME(),UpdatedAt datetime2 NOT NULL CONSTRAINT DF_Serial_Updated DEFAULT SYSUTCDATETIME(),CONSTRAINT FK_Serial_Tenant FOREIGN KEY(ClientTenantId) REFERENCES dbo.ClientTenants(Id),CONSTRAINT FK_Serial_Outlet FOREIGN KEY(OutletId) REFERENCES dbo.Outlets(Id),CONSTRAINT FK_Serial_Product FOREIGN KEY(ProductId) REFERENCES dbo.Products(Id),CONSTRAINT FK_Serial_Variant FOREIGN KEY(ProductVariantId) REFERENCES dbo.ProductVariants(Id),CONSTRAINT FK_Serial_InvoiceItem FOREIGN KEY(SoldInvoiceItemId) REFERENCES dbo.InvoiceItems(Id),CONSTRAINT CK_Serial_Status CHECK(Status IN(N'Available',N'Reserved',N'Sold',N'Returned',N'Damaged')));
 CREATE UNIQUE INDEX UX_ProductSerialItems_Tenant_Serial ON dbo.ProductSerialItems(ClientTenantId,SerialNumber);
 CREATE INDEX IX_ProductSerialItems_Available ON dbo.ProductSerialItems(ClientTenantId,OutletId,ProductId,ProductVariantId,Status);
END;
IF OBJECT_ID('dbo.ProductBatches','U') IS NULL
BEGIN
 CREATE TABLE dbo.ProductBatches(Id bigint IDENTITY PRIMARY KEY,ClientTenantId int NOT NULL,OutletId int NOT NULL,ProductId int NOT NULL,ProductVariantId int NULL,BatchNumber nvarchar(80) NOT NULL,ManufacturedAt date NULL,ExpiresAt date NULL,Quantity int NOT NULL,ReservedQuantity int NOT NULL CONSTRAINT DF_Batch_Reserved DEFAULT 0,UnitCost decimal(18,2) NOT NULL CONSTRAINT DF_Batch_Cost DEFAULT 0,CreatedAt datetime2 NOT NULL CONSTRAINT DF_Batch_Created DEFAULT SYSUTCDATETIME(),UpdatedAt datetime2 NOT NULL CONSTRAINT DF_Batch_Updated DEFAULT SYSUTCDATETIME(),CONSTRAINT FK_Batch_Tenant FOREIGN KEY(ClientTenantId) REFERENCES dbo.ClientTenants(Id),CONSTRAINT FK_Batch_Outlet FOREIGN KEY(OutletId) REFERENCES dbo.Outlets(Id),CONSTRAINT FK_Batch_Product FOREIGN KEY(ProductId) REFERENCES dbo.Products(Id),CONSTRAINT FK_Batch_Variant FOREIGN KEY(ProductVariantId) REFERENCES dbo.ProductVariants(Id),CONSTRAINT CK_Batch_Qty CHECK(Quantity>=0 AND ReservedQuantity>=0 AND ReservedQuantity<=Quantity));
 CREATE UNIQUE INDEX UX_ProductBatches_Item ON dbo.ProductBatches(ClientTenantId,OutletId,ProductId,ProductVariantId,BatchNumber);
 CREATE INDEX IX_ProductBatches_Expiry ON dbo.ProductBatches(ClientTenantId,OutletId,ExpiresAt) INCLUDE(Quantity,ReservedQuantity);
END;
IF OBJECT_ID('dbo.RetailInventoryAllocations','U') IS NULL
BEGIN
 CREATE TABLE dbo.RetailInventoryAllocations(Id bigint IDENTITY PRIMARY KEY,ClientTenantId int NOT NULL,InvoiceItemId int NOT NULL,ProductSerialItemId bigint NULL,ProductBatchId bigint NULL,Quantity int NOT NULL,AllocationType nvarchar(20) NOT NULL,OriginalAllocationId bigint NULL,CreatedAt datetime2 NOT NULL CONSTRAINT DF_RetailAllocation_Created DEFAULT SYSUTCDATETIME(),CONSTRAINT FK_RetailAllocation_Tenant FOREIGN KEY(ClientTenantId) REFERENCES dbo.ClientTenants(Id),CONSTRAINT FK_RetailAllocation_InvoiceItem FOREIGN KEY(InvoiceItemId) REFERENCES dbo.InvoiceItems(Id),CONSTRAINT FK_RetailAllocation_Serial FOREIGN KEY(ProductSerialItemId) REFERENCES dbo.ProductSerialItems(Id),CONSTRAINT FK_RetailAllocation_Batch FOREIGN KEY(ProductBatchId) REFERENCES dbo.ProductBatches(Id),CONSTRAINT FK_RetailAllocation_Original FOREIGN KEY(OriginalAllocationId) REFERENCES dbo.RetailInventoryAllocations(Id),CONSTRAINT CK_RetailAllocation_Target CHECK((ProductSerialItemId IS NOT NULL AND ProductBatchId IS NULL AND Quantity=1) OR (ProductSerialItemId IS NULL AND ProductBatchId IS NOT NULL AND Quantity>0)),CONSTRAINT CK_RetailAllocation_Type CHECK(AllocationType IN(N'Sale',N'Return')));
 CREATE INDEX IX_RetailInventoryAllocations_InvoiceItem ON dbo.RetailInventoryAllocations(InvoiceItemId);
END;
IF EXISTS(SELECT 1 FROM sys.security_policies WHERE name=N'TenantFoundationPolicy')
BEGIN
 IF NOT EXISTS(SELECT 1 FROM sys.security_predicates WHERE target_object_id=OBJECT_ID(N'dbo.ProductSerialItems')) BEGIN EXEC(N'ALTER SECURITY POLICY Security.TenantFoundationPolicy ADD FILTER PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.ProductSerialItems'); EXEC(N'ALTER SECURITY POLICY Security.TenantFoundationPolicy ADD BLOCK PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.ProductSerialItems AFTER INSERT'); END;
 IF NOT EXISTS(SELECT 1 FROM sys.security_predicates WHERE target_object_id=OBJECT_ID(N'dbo.ProductBatches')) BEGIN EXEC(N'ALTER SECURITY POLICY Security.TenantFoundationPolicy ADD FILTER PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.ProductBatches'); EXEC(N'ALTER SECURITY POLICY Security.TenantFoundationPolicy ADD BLOCK PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.ProductBatches AFTER INSERT'); END;
 IF NOT EXISTS(SELECT 1 FROM sys.security_predicates WHERE target_object_id=OBJECT_ID(N'dbo.RetailInventoryAllocations')) BEGIN EXEC(N'ALTER SECURITY POLICY Security.TenantFoundationPolicy ADD FILTER PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.RetailInventoryAllocations'); EXEC(N'ALTER SECURITY POLICY Security.TenantFoundationPolicy ADD BLOCK PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.RetailInventoryAllocations AFTER INSERT'); END;
END;
""");
        // Serial mode needs the count of non-blank JSON array values to equal @Quantity, so a
        // quantity of 3 with ["A","B",""] fails with 51020, and it rejects the receipt if any
        // trimmed serial already exists for the tenant at any outlet; a serial repeated inside one
        // payload is stopped by the tenant and serial unique index. Batch mode adds to an existing
        // batch through a locked UPDATE, keeping its expiry when @ExpiryDate is NULL and
        // overwriting its unit cost, so receiving 5 into a batch of 10 leaves 15, and inserts a
        // new batch only when no row matched. Any other mode, such as None, changes nothing.
        migrationBuilder.Sql("""
CREATE OR ALTER PROCEDURE dbo.usp_Retail_ReceiveStock
 @ClientTenantId int,@OutletId int,@ProductId int,@ProductVariantId int=NULL,@TrackingMode nvarchar(20),@Quantity int,@BatchNumber nvarchar(80)=NULL,@ExpiryDate date=NULL,@UnitCost decimal(18,2)=0,@SerialJson nvarchar(max)=N'[]'
AS
BEGIN
 SET NOCOUNT ON; SET XACT_ABORT ON;
 IF @TrackingMode=N'Serial'
 BEGIN
  IF (SELECT COUNT(*) FROM OPENJSON(@SerialJson) WHERE NULLIF(LTRIM(RTRIM(CONVERT(nvarchar(100),[value]))),N'') IS NOT NULL)<>@Quantity THROW 51020,'Enter one unique serial or IMEI for every received unit.',1;
  IF EXISTS(SELECT 1 FROM OPENJSON(@SerialJson) j JOIN dbo.ProductSerialItems s ON s.ClientTenantId=@ClientTenantId AND s.SerialNumber=LTRIM(RTRIM(CONVERT(nvarchar(100),j.[value])))) THROW 51021,'A serial or IMEI already exists.',1;
  INSERT dbo.ProductSerialItems(ClientTenantId,OutletId,ProductId,ProductVariantId,SerialNumber,Status) SELECT @ClientTenantId,@OutletId,@ProductId,@ProductVariantId,LTRIM(RTRIM(CONVERT(nvarchar(100),[value]))),N'Available' FROM OPENJSON(@SerialJson);
 END
 ELSE IF @TrackingMode=N'Batch'
 BEGIN
  IF NULLIF(LTRIM(RTRIM(@BatchNumber)),N'') IS NULL THROW 51022,'Batch number is required.',1;
  UPDATE dbo.ProductBatches WITH(UPDLOCK,HOLDLOCK) SET Quantity=Quantity+@Quantity,ExpiresAt=COALESCE(@ExpiryDate,ExpiresAt),UnitCost=@UnitCost,UpdatedAt=SYSUTCDATETIME() WHERE ClientTenantId=@ClientTenantId AND OutletId=@OutletId AND ProductId=@ProductId AND ISNULL(ProductVariantId,0)=ISNULL(@ProductVariantId,0) AND BatchNumber=@BatchNumber;
  IF @@ROWCOUNT=0 INSERT dbo.ProductBatches(ClientTenantId,OutletId,ProductId,ProductVariantId,BatchNumber,ExpiresAt,Quantity,UnitCost) VALUES(@ClientTenantId,@OutletId,@ProductId,@ProductVariantId,LTRIM(RTRIM(@BatchNumber)),@ExpiryDate,@Quantity,@UnitCost);
 END
END
""");
        // Serial sales need every scanned serial Available at this outlet for this product and
        // variant, write one Sale allocation each, then mark them Sold with warranty ending
        // @WarrantyMonths later; returns need each serial Sold on @OriginalInvoiceId and link to
        // its latest Sale allocation. Each INSERT precedes its UPDATE because it filters on the
        // Status or SoldInvoiceItemId that UPDATE changes. Batch sales take unexpired stock by
        // earliest expiry, undated last: 7 from a sooner-expiring batch of 4 and one of 10 takes 4
        // then 3. @batchId is reset per slice because a SELECT finding no row keeps the old value.
        // Batch returns restore each original allocation's unreturned remainder in Id order.
        migrationBuilder.Sql("""
CREATE OR ALTER PROCEDURE dbo.usp_Retail_AllocateInvoiceLine
 @ClientTenantId int,@OutletId int,@InvoiceItemId int,@OriginalInvoiceId int=NULL,@ProductId int,@ProductVariantId int=NULL,@TrackingMode nvarchar(20),@Quantity int,@IsReturn bit,@WarrantyMonths int=0,@SerialJson nvarchar(max)=N'[]'
AS
BEGIN
 SET NOCOUNT ON; SET XACT_ABORT ON;
 IF @TrackingMode=N'Serial'
 BEGIN
  IF (SELECT COUNT(*) FROM OPENJSON(@SerialJson) WHERE NULLIF(LTRIM(RTRIM(CONVERT(nvarchar(100),[value]))),N'') IS NOT NULL)<>@Quantity THROW 51023,'Scan one serial or IMEI for every unit.',1;
  IF @IsReturn=0
  BEGIN
   IF (SELECT COUNT(*) FROM dbo.ProductSerialItems s WITH(UPDLOCK,HOLDLOCK) JOIN OPENJSON(@SerialJson) j ON s.SerialNumber=LTRIM(RTRIM(CONVERT(nvarchar(100),j.[value]))) WHERE s.ClientTenantId=@ClientTenantId AND s.OutletId=@OutletId AND s.ProductId=@ProductId AND ISNULL(s.ProductVariantId,0)=ISNULL(@ProductVariantId,0) AND s.Status=N'Available')<>@Quantity THROW 51024,'A selected serial is unavailable or belongs to another item.',1;
   INSERT dbo.RetailInventoryAllocations(ClientTenantId,InvoiceItemId,ProductSerialItemId,ProductBatchId,Quantity,AllocationType,OriginalAllocationId) SELECT @ClientTenantId,@InvoiceItemId,s.Id,NULL,1,N'Sale',NULL FROM dbo.ProductSerialItems s JOIN OPENJSON(@SerialJson) j ON s.SerialNumber=LTRIM(RTRIM(CONVERT(nvarchar(100),j.[value]))) WHERE s.ClientTenantId=@ClientTenantId AND s.OutletId=@OutletId AND s.ProductId=@ProductId AND ISNULL(s.ProductVariantId,0)=ISNULL(@ProductVariantId,0) AND s.Status=N'Available';
   UPDATE s SET Status=N'Sold',SoldInvoiceItemId=@InvoiceItemId,WarrantyStartsAt=SYSUTCDATETIME(),WarrantyEndsAt=DATEADD(month,@WarrantyMonths,SYSUTCDATETIME()),UpdatedAt=SYSUTCDATETIME() FROM dbo.ProductSerialItems s JOIN OPENJSON(@SerialJson) j ON s.SerialNumber=LTRIM(RTRIM(CONVERT(nvarchar(100),j.[value]))) WHERE s.ClientTenantId=@ClientTenantId AND s.OutletId=@OutletId AND s.ProductId=@ProductId AND ISNULL(s.ProductVariantId,0)=ISNULL(@ProductVariantId,0);
  END
  ELSE
  BEGIN
   IF (SELECT COUNT(*) FROM dbo.ProductSerialItems s WITH(UPDLOCK,HOLDLOCK) JOIN dbo.InvoiceItems oi ON oi.Id=s.SoldInvoiceItemId JOIN OPENJSON(@SerialJson) j ON s.SerialNumber=LTRIM(RTRIM(CONVERT(nvarchar(100),j.[value]))) WHERE oi.InvoiceId=@OriginalInvoiceId AND s.Status=N'Sold')<>@Quantity THROW 51025,'Return the exact serial sold on the original invoice.',1;
   INSERT dbo.RetailInventoryAllocations(ClientTenantId,InvoiceItemId,ProductSerialItemId,Quantity,AllocationType,OriginalAllocationId) SELECT @ClientTenantId,@InvoiceItemId,s.Id,1,N'Return',a.Id FROM dbo.ProductSerialItems s JOIN dbo.InvoiceItems oi ON oi.Id=s.SoldInvoiceItemId JOIN OPENJSON(@SerialJson) j ON s.SerialNumber=LTRIM(RTRIM(CONVERT(nvarchar(100),j.[value]))) OUTER APPLY(SELECT TOP(1) x.Id FROM dbo.RetailInventoryAllocations x WHERE x.ProductSerialItemId=s.Id AND x.AllocationType=N'Sale' ORDER BY x.Id DESC)a WHERE oi.InvoiceId=@OriginalInvoiceId;
   UPDATE s SET Status=N'Available',SoldInvoiceItemId=NULL,WarrantyStartsAt=NULL,WarrantyEndsAt=NULL,UpdatedAt=SYSUTCDATETIME() FROM dbo.ProductSerialItems s JOIN OPENJSON(@SerialJson) j ON s.SerialNumber=LTRIM(RTRIM(CONVERT(nvarchar(100),j.[value])));
  END
 END
 ELSE IF @TrackingMode=N'Batch'
 BEGIN
  DECLARE @remaining int=@Quantity,@batchId bigint,@available int,@take int;
  IF @IsReturn=0
  BEGIN
   WHILE @remaining>0
   BEGIN
    SELECT TOP(1) @batchId=Id,@available=Quantity-ReservedQuantity FROM dbo.ProductBatches WITH(UPDLOCK,HOLDLOCK) WHERE ClientTenantId=@ClientTenantId AND OutletId=@OutletId AND ProductId=@ProductId AND ISNULL(ProductVariantId,0)=ISNULL(@ProductVariantId,0) AND Quantity>ReservedQuantity AND (ExpiresAt IS NULL OR ExpiresAt>=CONVERT(date,SYSUTCDATETIME())) ORDER BY CASE WHEN ExpiresAt IS NULL THEN 1 ELSE 0 END,ExpiresAt,Id;
    IF @batchId IS NULL THROW 51026,'Insufficient non-expired batch stock.',1;
    SET @take=IIF(@available<@remaining,@available,@remaining); UPDATE dbo.ProductBatches SET Quantity=Quantity-@take,UpdatedAt=SYSUTCDATETIME() WHERE Id=@batchId; INSERT dbo.RetailInventoryAllocations(ClientTenantId,InvoiceItemId,ProductBatchId,Quantity,AllocationType) VALUES(@ClientTenantId,@InvoiceItemId,@batchId,@take,N'Sale'); SET @remaining-=@take; SET @batchId=NULL;
   END
  END
  ELSE
  BEGIN
   DECLARE allocation_cursor CURSOR LOCAL FAST_FORWARD FOR SELECT a.Id,a.ProductBatchId,a.Quantity-ISNULL((SELECT SUM(r.Quantity) FROM dbo.RetailInventoryAllocations r WHERE r.OriginalAllocationId=a.Id AND r.AllocationType=N'Return'),0) FROM dbo.RetailInventoryAllocations a JOIN dbo.InvoiceItems oi ON oi.Id=a.InvoiceItemId WHERE oi.InvoiceId=@OriginalInvoiceId AND oi.ProductId=@ProductId AND ISNULL(oi.ProductVariantId,0)=ISNULL(@ProductVariantId,0) AND a.AllocationType=N'Sale' ORDER BY a.Id;
   DECLARE @originalId bigint; OPEN allocation_cursor; FETCH NEXT FROM allocation_cursor INTO @originalId,@batchId,@available;
   WHILE @@FETCH_STATUS=0 AND @remaining>0 BEGIN IF @available>0 BEGIN SET @take=IIF(@available<@remaining,@available,@remaining); UPDATE dbo.ProductBatches WITH(UPDLOCK,HOLDLOCK) SET Quantity=Quantity+@take,UpdatedAt=SYSUTCDATETIME() WHERE Id=@batchId; INSERT dbo.RetailInventoryAllocations(ClientTenantId,InvoiceItemId,ProductBatchId,Quantity,AllocationType,OriginalAllocationId) VALUES(@ClientTenantId,@InvoiceItemId,@batchId,@take,N'Return',@originalId); SET @remaining-=@take; END; FETCH NEXT FROM allocation_cursor INTO @originalId,@batchId,@available; END; CLOSE allocation_cursor; DEALLOCATE allocation_cursor;
   IF @remaining>0 THROW 51027,'Return quantity exceeds the original batch allocation.',1;
  END
 END
END
""");
    }
    /// <summary>
    /// Rolling this migration back leaves the added columns, tables, security predicates and both
    /// procedures in the database.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Retail traceability is intentionally non-destructive and forward-only.
    }
}
