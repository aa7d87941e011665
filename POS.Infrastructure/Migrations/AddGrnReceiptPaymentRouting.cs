/*
 * Adds supplier credit terms, GRN due dates and payment routing to the purchasing ledger. It
 * replaces the GRN completion trigger with one that posts net, tax and payment entries to a cash
 * or bank account picked per GRN. It also adds a table and a trigger that spread each new supplier
 * payment across open GRNs, oldest due first, and a trigger that reverses inventory and input tax
 * when goods are returned. Every posting goes through dbo.usp_Finance_PostAccounts. Each trigger
 * loops over its inserted rows with a local cursor, so multi-row statements are handled one row at
 * a time.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

namespace POS.Infrastructure.Migrations;

/// <summary>
/// The attributes bind this migration to PosDbContext and give EF Core its identity in the
/// migration history.
/// </summary>
[DbContext(typeof(PosDbContext))]
[Migration("20260810143000_AddGrnReceiptPaymentRouting")]
public sealed class AddGrnReceiptPaymentRouting : Migration
{
    /// <summary>
    /// Schema additions are guarded by COL_LENGTH or OBJECT_ID checks. Triggers use CREATE OR
    /// ALTER, so re-running replaces them. Trigger bodies sit inside EXEC strings because CREATE
    /// TRIGGER has to be the only statement in its batch. For that reason quotes inside them are
    /// doubled.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql("""
IF COL_LENGTH('dbo.GoodsReceiptNotes', 'PaymentAccountId') IS NULL
    ALTER TABLE dbo.GoodsReceiptNotes ADD PaymentAccountId int NULL;

IF COL_LENGTH('dbo.Suppliers', 'CreditDays') IS NULL
    ALTER TABLE dbo.Suppliers ADD CreditDays int NOT NULL CONSTRAINT DF_Suppliers_CreditDays DEFAULT(0);
IF COL_LENGTH('dbo.Suppliers', 'CreditLimit') IS NULL
    ALTER TABLE dbo.Suppliers ADD CreditLimit decimal(18,2) NOT NULL CONSTRAINT DF_Suppliers_CreditLimit DEFAULT(0);
IF COL_LENGTH('dbo.GoodsReceiptNotes', 'DueDate') IS NULL
BEGIN
    ALTER TABLE dbo.GoodsReceiptNotes ADD DueDate datetime2 NOT NULL CONSTRAINT DF_GoodsReceiptNotes_DueDate DEFAULT('19000101');
    EXEC(N'UPDATE g SET DueDate=DATEADD(day,COALESCE(s.CreditDays,0),COALESCE(g.SupplierInvoiceDate,g.GrnDate))
           FROM dbo.GoodsReceiptNotes g JOIN dbo.Suppliers s ON s.Id=g.SupplierId');
END;

IF COL_LENGTH('dbo.GoodsReceiptNotes', 'PaymentReference') IS NULL
    ALTER TABLE dbo.GoodsReceiptNotes ADD PaymentReference nvarchar(100) NOT NULL
        CONSTRAINT DF_GoodsReceiptNotes_PaymentReference DEFAULT(N'');

EXEC(N'CREATE OR ALTER TRIGGER dbo.trg_Finance_GrnComplete ON dbo.GoodsReceiptNotes AFTER UPDATE AS
BEGIN
 SET NOCOUNT ON;
 DECLARE @Id int,@Tenant int,@Outlet int,@Total decimal(18,2),@Tax decimal(18,2),@Paid decimal(18,2),@PaymentAccount int,@At datetime2,@Reference nvarchar(100);
 DECLARE c CURSOR LOCAL FAST_FORWARD FOR
 SELECT i.Id,i.ClientTenantId,i.OutletId,i.GrandTotal,i.TaxTotal,i.AmountPaid,i.PaymentAccountId,COALESCE(i.CompletedAt,i.UpdatedAt),i.PaymentReference
 FROM inserted i JOIN deleted d ON d.Id=i.Id
 WHERE i.ClientTenantId IS NOT NULL AND i.Status=''Completed'' AND d.Status<>''Completed'';
 OPEN c; FETCH NEXT FROM c INTO @Id,@Tenant,@Outlet,@Total,@Tax,@Paid,@PaymentAccount,@At,@Reference;
 WHILE @@FETCH_STATUS=0 BEGIN
  EXEC dbo.usp_Finance_EnsureTenantAccounts @Tenant;
  DECLARE @Inventory int=(SELECT Id FROM dbo.FinancialAccounts WHERE ClientTenantId=@Tenant AND OutletId=@Outlet AND Code=''INVENTORY'' AND IsActive=1),
          @InputTax int=(SELECT Id FROM dbo.FinancialAccounts WHERE ClientTenantId=@Tenant AND OutletId=@Outlet AND Code=''INPUT_TAX'' AND IsActive=1),
          @Payable int=(SELECT Id FROM dbo.FinancialAccounts WHERE ClientTenantId=@Tenant AND OutletId=@Outlet AND Code=''SUPPLIER_PAYABLE'' AND IsActive=1),
          @Tender int=(SELECT Id FROM dbo.FinancialAccounts WHERE Id=@PaymentAccount AND ClientTenantId=@Tenant AND OutletId=@Outlet AND Code IN(''CASH'',''BANK'') AND IsActive=1),
          @InventoryAmount decimal(18,2)=@Total-@Tax;
  IF @Inventory IS NULL OR @Payable IS NULL OR (@Tax>0 AND @InputTax IS NULL) THROW 51140,''Required GRN financial accounts are not configured.'',1;
  IF @Paid<0 OR @Paid>@Total THROW 51141,''GRN amount paid is outside the valid range.'',1;
  IF @Paid>0 AND @Tender IS NULL THROW 51142,''Select a valid cash or bank account for the GRN payment.'',1;
  EXEC dbo.usp_Finance_PostAccounts @Tenant,@Outlet,''GoodsReceiptNote'',@Id,''PURCHASE_NET'',''Inventory received from supplier'',@At,@Inventory,@Payable,@InventoryAmount;
  IF @Tax>0 EXEC dbo.usp_Finance_PostAccounts @Tenant,@Outlet,''GoodsReceiptNote'',@Id,''INPUT_TAX'',''Input GST on supplier invoice'',@At,@InputTax,@Payable,@Tax;
  IF @Paid>0 BEGIN
   DECLARE @PaymentMemo nvarchar(500)=COALESCE(NULLIF(@Reference,''''),''Supplier payment at receiving'');
   EXEC dbo.usp_Finance_PostAccounts @Tenant,@Outlet,''GoodsReceiptNote'',@Id,''PAYMENT'',@PaymentMemo,@At,@Payable,@Tender,@Paid;
  END;
  FETCH NEXT FROM c INTO @Id,@Tenant,@Outlet,@Total,@Tax,@Paid,@PaymentAccount,@At,@Reference;
 END
 CLOSE c; DEALLOCATE c;
END');

EXEC(N'CREATE OR ALTER TRIGGER dbo.trg_Grn_PreventDuplicateSupplierInvoice ON dbo.GoodsReceiptNotes AFTER INSERT,UPDATE AS
BEGIN
 SET NOCOUNT ON;
 IF EXISTS(SELECT 1 FROM dbo.GoodsReceiptNotes g JOIN inserted i ON i.ClientTenantId=g.ClientTenantId AND i.SupplierId=g.SupplierId AND i.Id<>g.Id AND NULLIF(LTRIM(RTRIM(i.SupplierInvoiceNumber)),'''')=NULLIF(LTRIM(RTRIM(g.SupplierInvoiceNumber)),''''))
  THROW 51143,''This supplier invoice number is already recorded.'',1;
END');

IF OBJECT_ID(N'dbo.SupplierPaymentAllocations',N'U') IS NULL
BEGIN
 CREATE TABLE dbo.SupplierPaymentAllocations(
  Id bigint IDENTITY(1,1) NOT NULL CONSTRAINT PK_SupplierPaymentAllocations PRIMARY KEY,
  ClientTenantId int NOT NULL,
  SupplierPaymentId bigint NOT NULL,
  GoodsReceiptNoteId int NOT NULL,
  Amount decimal(18,2) NOT NULL,
  CreatedAt datetime2 NOT NULL CONSTRAINT DF_SupplierPaymentAllocations_CreatedAt DEFAULT(SYSUTCDATETIME()),
  CONSTRAINT CK_SupplierPaymentAllocations_Amount CHECK(Amount>0),
  CONSTRAINT FK_SupplierPaymentAllocations_Payment FOREIGN KEY(SupplierPaymentId) REFERENCES dbo.SupplierPayments(Id),
  CONSTRAINT FK_SupplierPaymentAllocations_Grn FOREIGN KEY(GoodsReceiptNoteId) REFERENCES dbo.GoodsReceiptNotes(Id));
 CREATE UNIQUE INDEX UX_SupplierPaymentAllocations_PaymentGrn ON dbo.SupplierPaymentAllocations(SupplierPaymentId,GoodsReceiptNoteId);
 CREATE INDEX IX_SupplierPaymentAllocations_Grn ON dbo.SupplierPaymentAllocations(ClientTenantId,GoodsReceiptNoteId);
END;

EXEC(N'CREATE OR ALTER TRIGGER dbo.trg_SupplierPayment_AllocateFifo ON dbo.SupplierPayments AFTER INSERT AS
BEGIN
 SET NOCOUNT ON;
 DECLARE @PaymentId bigint,@Tenant int,@Outlet int,@Supplier int,@Remaining decimal(18,2);
 DECLARE payments CURSOR LOCAL FAST_FORWARD FOR SELECT Id,ClientTenantId,OutletId,SupplierId,Amount FROM inserted;
 OPEN payments; FETCH NEXT FROM payments INTO @PaymentId,@Tenant,@Outlet,@Supplier,@Remaining;
 WHILE @@FETCH_STATUS=0 BEGIN
  DECLARE @GrnId int,@Due decimal(18,2),@Allocate decimal(18,2);
  DECLARE invoices CURSOR LOCAL FAST_FORWARD FOR
   SELECT g.Id,
    g.GrandTotal-g.AmountPaid
    -COALESCE((SELECT SUM(a.Amount) FROM dbo.SupplierPaymentAllocations a WHERE a.GoodsReceiptNoteId=g.Id),0)
    -COALESCE((SELECT SUM(r.TotalAmount) FROM dbo.PurchaseReturns r WHERE r.GoodsReceiptNoteId=g.Id),0)
   FROM dbo.GoodsReceiptNotes g
   WHERE g.ClientTenantId=@Tenant AND g.OutletId=@Outlet AND g.SupplierId=@Supplier AND g.Status=''Completed''
    AND g.GrandTotal-g.AmountPaid
     -COALESCE((SELECT SUM(a.Amount) FROM dbo.SupplierPaymentAllocations a WHERE a.GoodsReceiptNoteId=g.Id),0)
     -COALESCE((SELECT SUM(r.TotalAmount) FROM dbo.PurchaseReturns r WHERE r.GoodsReceiptNoteId=g.Id),0)>0.005
   ORDER BY g.DueDate,g.GrnDate,g.Id;
  OPEN invoices; FETCH NEXT FROM invoices INTO @GrnId,@Due;
  WHILE @@FETCH_STATUS=0 AND @Remaining>0.005 BEGIN
   SET @Allocate=CASE WHEN @Due<@Remaining THEN @Due ELSE @Remaining END;
   IF @Allocate>0 INSERT dbo.SupplierPaymentAllocations(ClientTenantId,SupplierPaymentId,GoodsReceiptNoteId,Amount) VALUES(@Tenant,@PaymentId,@GrnId,@Allocate);
   SET @Remaining=@Remaining-@Allocate;
   FETCH NEXT FROM invoices INTO @GrnId,@Due;
  END
  CLOSE invoices; DEALLOCATE invoices;
  FETCH NEXT FROM payments INTO @PaymentId,@Tenant,@Outlet,@Supplier,@Remaining;
 END
 CLOSE payments; DEALLOCATE payments;
END');

EXEC(N'CREATE OR ALTER TRIGGER dbo.trg_Finance_PurchaseReturn ON dbo.PurchaseReturns AFTER INSERT AS
BEGIN
 SET NOCOUNT ON;
 DECLARE @Id int,@Tenant int,@Outlet int,@Total decimal(18,2),@At datetime2;
 DECLARE c CURSOR LOCAL FAST_FORWARD FOR SELECT Id,ClientTenantId,OutletId,TotalAmount,ReturnDate FROM inserted WHERE ClientTenantId IS NOT NULL AND TotalAmount>0;
 OPEN c;FETCH NEXT FROM c INTO @Id,@Tenant,@Outlet,@Total,@At;
 WHILE @@FETCH_STATUS=0 BEGIN
  DECLARE @Payable int=(SELECT Id FROM dbo.FinancialAccounts WHERE ClientTenantId=@Tenant AND OutletId=@Outlet AND Code=''SUPPLIER_PAYABLE''),
          @Inventory int=(SELECT Id FROM dbo.FinancialAccounts WHERE ClientTenantId=@Tenant AND OutletId=@Outlet AND Code=''INVENTORY''),
          @InputTax int=(SELECT Id FROM dbo.FinancialAccounts WHERE ClientTenantId=@Tenant AND OutletId=@Outlet AND Code=''INPUT_TAX''),
          @Tax decimal(18,2)=(SELECT COALESCE(SUM(CASE WHEN gl.QuantityReceived>0 THEN gl.TaxAmount/gl.QuantityReceived*rl.QuantityReturned ELSE 0 END),0) FROM dbo.PurchaseReturnLines rl JOIN dbo.GoodsReceiptNoteLines gl ON gl.Id=rl.GoodsReceiptNoteLineId WHERE rl.PurchaseReturnId=@Id),
          @Net decimal(18,2);
  SET @Tax=CASE WHEN @Tax>@Total THEN @Total ELSE @Tax END; SET @Net=@Total-@Tax;
  EXEC dbo.usp_Finance_PostAccounts @Tenant,@Outlet,''PurchaseReturn'',@Id,''RETURN_NET'',''Purchase return inventory reversal'',@At,@Payable,@Inventory,@Net;
  IF @Tax>0 EXEC dbo.usp_Finance_PostAccounts @Tenant,@Outlet,''PurchaseReturn'',@Id,''INPUT_TAX_REVERSAL'',''Purchase return input GST reversal'',@At,@Payable,@InputTax,@Tax;
  FETCH NEXT FROM c INTO @Id,@Tenant,@Outlet,@Total,@At;
 END CLOSE c;DEALLOCATE c;
END');
""");
    }

    /// <summary>
    /// Removes the two triggers, the allocation table and the two routing columns. The default
    /// constraint on PaymentReference is found by lookup and dropped before its column, because SQL
    /// Server will not drop a column that still has a bound default. The GRN completion trigger is
    /// restored as CompleteAccountingWorkspace created it, which reads neither routing column.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The completion trigger is rewritten first, so that once PaymentReference and
        // PaymentAccountId are gone the trigger in place no longer reads them. The FIFO trigger is
        // dropped before the allocation table it inserts into. The restored trigger takes its
        // tender from the first Cash mapping in PaymentAccountMappings and posts the full
        // GrandTotal as a single purchase entry.
        migrationBuilder.Sql("""
EXEC(N'CREATE OR ALTER TRIGGER dbo.trg_Finance_GrnComplete ON dbo.GoodsReceiptNotes AFTER UPDATE AS BEGIN SET NOCOUNT ON;DECLARE @Id int,@Tenant int,@Outlet int,@Total decimal(18,2),@Paid decimal(18,2),@At datetime2;DECLARE c CURSOR LOCAL FAST_FORWARD FOR SELECT i.Id,i.ClientTenantId,i.OutletId,i.GrandTotal,i.AmountPaid,COALESCE(i.CompletedAt,i.UpdatedAt) FROM inserted i JOIN deleted d ON d.Id=i.Id WHERE i.ClientTenantId IS NOT NULL AND i.Status=''Completed'' AND d.Status<>''Completed'';OPEN c;FETCH NEXT FROM c INTO @Id,@Tenant,@Outlet,@Total,@Paid,@At;WHILE @@FETCH_STATUS=0 BEGIN DECLARE @Inventory int=(SELECT Id FROM dbo.FinancialAccounts WHERE ClientTenantId=@Tenant AND OutletId=@Outlet AND Code=''INVENTORY''),@Payable int=(SELECT Id FROM dbo.FinancialAccounts WHERE ClientTenantId=@Tenant AND OutletId=@Outlet AND Code=''SUPPLIER_PAYABLE''),@Tender int=(SELECT TOP 1 FinancialAccountId FROM dbo.PaymentAccountMappings WHERE ClientTenantId=@Tenant AND OutletId=@Outlet AND PaymentMethod=''Cash'');EXEC dbo.usp_Finance_PostAccounts @Tenant,@Outlet,''GRN'',@Id,''PURCHASE'',''Inventory received from supplier'',@At,@Inventory,@Payable,@Total;IF @Paid>0 EXEC dbo.usp_Finance_PostAccounts @Tenant,@Outlet,''GRN'',@Id,''PAYMENT'',''Supplier payment at receiving'',@At,@Payable,@Tender,@Paid;FETCH NEXT FROM c INTO @Id,@Tenant,@Outlet,@Total,@Paid,@At;END CLOSE c;DEALLOCATE c;END');
DROP TRIGGER IF EXISTS dbo.trg_SupplierPayment_AllocateFifo;
DROP TRIGGER IF EXISTS dbo.trg_Grn_PreventDuplicateSupplierInvoice;
IF OBJECT_ID(N'dbo.SupplierPaymentAllocations',N'U') IS NOT NULL DROP TABLE dbo.SupplierPaymentAllocations;
IF COL_LENGTH('dbo.GoodsReceiptNotes', 'PaymentReference') IS NOT NULL
BEGIN
    DECLARE @ConstraintName sysname;
    SELECT @ConstraintName = dc.name
    FROM sys.default_constraints dc
    JOIN sys.columns c ON c.default_object_id = dc.object_id
    WHERE dc.parent_object_id = OBJECT_ID('dbo.GoodsReceiptNotes')
      AND c.name = 'PaymentReference';
    IF @ConstraintName IS NOT NULL EXEC(N'ALTER TABLE dbo.GoodsReceiptNotes DROP CONSTRAINT ' + QUOTENAME(@ConstraintName));
    ALTER TABLE dbo.GoodsReceiptNotes DROP COLUMN PaymentReference;
END;
IF COL_LENGTH('dbo.GoodsReceiptNotes', 'PaymentAccountId') IS NOT NULL
    ALTER TABLE dbo.GoodsReceiptNotes DROP COLUMN PaymentAccountId;
""");
    }
}
