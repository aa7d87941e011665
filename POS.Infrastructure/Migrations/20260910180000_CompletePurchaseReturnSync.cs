/*
 * Brings purchase returns into the sync and posting scheme. It gives existing returns stable sync
 * identities and a posted flag, adds serial and GST columns to return lines and a tracking mode to
 * receipt lines, and then installs a stock procedure and a finance trigger. The procedure must run
 * inside the caller's transaction while the return still has IsPosted=0, and it moves serials or
 * batch stock back out. Setting IsPosted from 0 to 1 afterwards fires the trigger, which
 * reconciles totals and posts ledger entries. A posted return can't be reopened, and the procedure
 * rejects posted returns.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;using Microsoft.EntityFrameworkCore.Migrations;
namespace POS.Infrastructure.Migrations;[DbContext(typeof(Data.PosDbContext))][Migration("20260910180000_CompletePurchaseReturnSync")]public sealed class CompletePurchaseReturnSync:Migration{
/// <summary>
/// The procedure and trigger read columns added by the first batch, so that batch has to run before
/// they are created.
/// </summary>
protected override void Up(MigrationBuilder migrationBuilder){
// Statements that touch a column added earlier in this same batch are wrapped in EXEC, so they are
// compiled only when they run, after the column exists. Each existing return gets a SyncId from
// the MD5 of the prefix, table name and Id, and the 16-byte hash fills a uniqueidentifier exactly.
// The same Id always yields the same value, while new rows fall back to NEWID(). IsPosted is added
// with default 1 so existing returns count as posted, then the default becomes 0 so new returns
// start unposted. Receipt lines get Serial when their serial JSON is valid and not [], Batch for
// batch-tracked products, else None.
migrationBuilder.Sql(@"ALTER TABLE dbo.PurchaseReturns ADD SyncId uniqueidentifier NULL;
EXEC(N'UPDATE dbo.PurchaseReturns SET SyncId=CONVERT(uniqueidentifier,HASHBYTES(''MD5'',CONCAT(''GaldaNo:PurchaseReturns:'',Id)))');
EXEC(N'ALTER TABLE dbo.PurchaseReturns ALTER COLUMN SyncId uniqueidentifier NOT NULL');
EXEC(N'ALTER TABLE dbo.PurchaseReturns ADD CONSTRAINT DF_PurchaseReturns_SyncId DEFAULT NEWID() FOR SyncId');
EXEC(N'CREATE UNIQUE INDEX UX_PurchaseReturns_SyncId ON dbo.PurchaseReturns(SyncId)');
ALTER TABLE dbo.PurchaseReturns ADD IsPosted bit NOT NULL CONSTRAINT DF_PurchaseReturns_IsPosted DEFAULT 1;
ALTER TABLE dbo.PurchaseReturns DROP CONSTRAINT DF_PurchaseReturns_IsPosted;
ALTER TABLE dbo.PurchaseReturns ADD CONSTRAINT DF_PurchaseReturns_IsPosted DEFAULT 0 FOR IsPosted;
ALTER TABLE dbo.PurchaseReturnLines ADD SerialNumbersJson nvarchar(max) NOT NULL CONSTRAINT DF_ReturnLines_Serials DEFAULT N'[]',
CgstAmount decimal(18,2) NOT NULL DEFAULT 0,SgstAmount decimal(18,2) NOT NULL DEFAULT 0,
UtgstAmount decimal(18,2) NOT NULL DEFAULT 0,IgstAmount decimal(18,2) NOT NULL DEFAULT 0,CessAmount decimal(18,2) NOT NULL DEFAULT 0;
ALTER TABLE dbo.GoodsReceiptNoteLines ADD TrackingMode nvarchar(20) NOT NULL CONSTRAINT DF_GrnLines_TrackingMode DEFAULT N'None';
EXEC(N'UPDATE l SET TrackingMode=CASE WHEN l.SerialNumbersJson<>N''[]'' AND ISJSON(l.SerialNumbersJson)=1 THEN N''Serial'' WHEN p.TrackingMode=N''Batch'' THEN N''Batch'' ELSE N''None'' END FROM dbo.GoodsReceiptNoteLines l JOIN dbo.Products p ON p.Id=l.ProductId');");
// Opens no transaction itself, so it refuses to run outside one, and under XACT_ABORT any THROW
// aborts the caller's work. It locks the completed original receipt row and checks each line for
// the same receipt, product and variant, a positive quantity, and a total returned across all
// returns not above received plus free. For example, 10+2 with 5 returned allows 7, and 8 throws.
// Serial lines need Quantity distinct serials taken from the receipt, and exactly that many
// Available rows become Returned. Batch lines need Quantity-ReservedQuantity at least the amount.
// None changes nothing. IsPosted is left untouched.
migrationBuilder.Sql(@"CREATE OR ALTER PROCEDURE dbo.usp_Retail_ReturnPurchase @ReturnId int
AS
BEGIN
 SET NOCOUNT ON; SET XACT_ABORT ON;
 IF @@TRANCOUNT=0 THROW 51000,'A purchase return requires a transaction.',1;
 DECLARE @Tenant int,@Outlet int,@Grn int,@At datetime2;
 SELECT @Tenant=ClientTenantId,@Outlet=OutletId,@Grn=GoodsReceiptNoteId,@At=ReturnDate FROM dbo.PurchaseReturns WHERE Id=@ReturnId AND IsPosted=0;
 IF @Tenant IS NULL THROW 51000,'An unposted scoped purchase return is required.',1;
 DECLARE @Lock int;
 SELECT @Lock=Id FROM dbo.GoodsReceiptNotes WITH(UPDLOCK,HOLDLOCK) WHERE Id=@Grn AND ClientTenantId=@Tenant AND OutletId=@Outlet AND Status=N'Completed';
 IF @Lock IS NULL THROW 51000,'Original receipt is unavailable.',1;
 IF EXISTS(SELECT 1 FROM dbo.PurchaseReturnLines r JOIN dbo.GoodsReceiptNoteLines g ON g.Id=r.GoodsReceiptNoteLineId
 WHERE r.PurchaseReturnId=@ReturnId AND (g.GoodsReceiptNoteId<>@Grn OR r.ProductId<>g.ProductId OR ISNULL(r.ProductVariantId,0)<>ISNULL(g.ProductVariantId,0)
 OR r.QuantityReturned<=0 OR (SELECT SUM(x.QuantityReturned) FROM dbo.PurchaseReturnLines x WITH(UPDLOCK,HOLDLOCK) WHERE x.GoodsReceiptNoteLineId=g.Id)>g.QuantityReceived+g.FreeQuantity))
 THROW 51000,'Purchase return exceeds the original received quantity or scope.',1;
 DECLARE @Product int,@Variant int,@Mode nvarchar(20),@Batch nvarchar(80),@Quantity int,@Serials nvarchar(max),@Original nvarchar(max);
 DECLARE c CURSOR LOCAL FAST_FORWARD FOR SELECT r.ProductId,r.ProductVariantId,g.TrackingMode,g.BatchNumber,r.QuantityReturned,r.SerialNumbersJson,g.SerialNumbersJson
 FROM dbo.PurchaseReturnLines r JOIN dbo.GoodsReceiptNoteLines g ON g.Id=r.GoodsReceiptNoteLineId WHERE r.PurchaseReturnId=@ReturnId;
 OPEN c; FETCH NEXT FROM c INTO @Product,@Variant,@Mode,@Batch,@Quantity,@Serials,@Original;
 WHILE @@FETCH_STATUS=0
 BEGIN
  IF @Mode=N'Serial'
  BEGIN
   IF (SELECT COUNT(*) FROM OPENJSON(@Serials))<>@Quantity OR (SELECT COUNT(DISTINCT CONVERT(nvarchar(100),[value])) FROM OPENJSON(@Serials))<>@Quantity
   OR EXISTS(SELECT 1 FROM OPENJSON(@Serials) s WHERE NOT EXISTS(SELECT 1 FROM OPENJSON(@Original) o WHERE CONVERT(nvarchar(100),o.[value])=CONVERT(nvarchar(100),s.[value])))
   THROW 51000,'Select each original serial being returned exactly once.',1;
   UPDATE s WITH(UPDLOCK,HOLDLOCK) SET Status=N'Returned',UpdatedAt=@At FROM dbo.ProductSerialItems s
   WHERE ClientTenantId=@Tenant AND OutletId=@Outlet AND ProductId=@Product AND ISNULL(ProductVariantId,0)=ISNULL(@Variant,0) AND Status=N'Available'
   AND SerialNumber IN(SELECT CONVERT(nvarchar(100),[value]) FROM OPENJSON(@Serials));
   IF @@ROWCOUNT<>@Quantity THROW 51000,'A returned serial is unavailable, reserved or already returned.',1;
  END
  ELSE IF @Mode=N'Batch'
  BEGIN
   UPDATE dbo.ProductBatches WITH(UPDLOCK,HOLDLOCK) SET Quantity=Quantity-@Quantity,UpdatedAt=@At
   WHERE ClientTenantId=@Tenant AND OutletId=@Outlet AND ProductId=@Product AND ISNULL(ProductVariantId,0)=ISNULL(@Variant,0)
   AND BatchNumber=@Batch AND Quantity-ReservedQuantity>=@Quantity;
   IF @@ROWCOUNT<>1 THROW 51000,'Insufficient unreserved stock in the original batch.',1;
  END
  ELSE IF @Mode<>N'None' THROW 51000,'Unknown original receipt tracking mode.',1;
  FETCH NEXT FROM c INTO @Product,@Variant,@Mode,@Batch,@Quantity,@Serials,@Original;
 END
 CLOSE c; DEALLOCATE c;
END;");
// Rejects any update that turns IsPosted from 1 back to 0. Each row going from 0 to 1 must have
// lines whose LineTotal sum equals TotalAmount. Tax is the sum of the five GST parts, and the net
// remainder is posted with the supplier payable and inventory accounts. Each tax part above zero
// then goes to its INPUT_ account, which must exist. For example, a total of 1180 with CGST 90 and
// SGST 90 gives tax 180, a RETURN_NET entry of 1000 and two entries of 90, while the zero UTGST,
// IGST and cess sums are skipped.
migrationBuilder.Sql(@"CREATE OR ALTER TRIGGER dbo.trg_Finance_PurchaseReturn ON dbo.PurchaseReturns AFTER UPDATE AS
BEGIN
 SET NOCOUNT ON;
 IF EXISTS(SELECT 1 FROM inserted i JOIN deleted d ON d.Id=i.Id WHERE d.IsPosted=1 AND i.IsPosted=0)
 THROW 51000,'A posted purchase return cannot be reopened.',1;
 DECLARE @Id int,@Tenant int,@Outlet int,@Total decimal(18,2),@At datetime2;
 DECLARE c CURSOR LOCAL FAST_FORWARD FOR SELECT i.Id,i.ClientTenantId,i.OutletId,i.TotalAmount,i.ReturnDate
 FROM inserted i JOIN deleted d ON d.Id=i.Id WHERE i.IsPosted=1 AND d.IsPosted=0;
 OPEN c; FETCH NEXT FROM c INTO @Id,@Tenant,@Outlet,@Total,@At;
 WHILE @@FETCH_STATUS=0
 BEGIN
  IF NOT EXISTS(SELECT 1 FROM dbo.PurchaseReturnLines WHERE PurchaseReturnId=@Id)
   OR @Total<>(SELECT SUM(LineTotal) FROM dbo.PurchaseReturnLines WHERE PurchaseReturnId=@Id)
   THROW 51000,'Purchase return lines must reconcile before posting.',1;
  EXEC dbo.usp_Finance_EnsureTenantAccounts @Tenant;
  DECLARE @Payable int=(SELECT Id FROM dbo.FinancialAccounts WHERE ClientTenantId=@Tenant AND OutletId=@Outlet AND Code=N'SUPPLIER_PAYABLE'),
  @Inventory int=(SELECT Id FROM dbo.FinancialAccounts WHERE ClientTenantId=@Tenant AND OutletId=@Outlet AND Code=N'INVENTORY'),
  @Tax decimal(18,2)=(SELECT SUM(CgstAmount+SgstAmount+UtgstAmount+IgstAmount+CessAmount) FROM dbo.PurchaseReturnLines WHERE PurchaseReturnId=@Id),@Net decimal(18,2);
  IF @Tax<0 OR @Tax>@Total THROW 51000,'Purchase return tax exceeds its value.',1;
  SET @Net=@Total-@Tax;
  IF @Net>0 EXEC dbo.usp_Finance_PostAccounts @Tenant,@Outlet,N'PurchaseReturn',@Id,N'RETURN_NET',N'Purchase return inventory reversal',@At,@Payable,@Inventory,@Net;
  DECLARE @Code nvarchar(40),@Amount decimal(18,2),@Account int;
  DECLARE taxes CURSOR LOCAL FAST_FORWARD FOR SELECT N'INPUT_CGST',SUM(CgstAmount) FROM dbo.PurchaseReturnLines WHERE PurchaseReturnId=@Id
  UNION ALL SELECT N'INPUT_SGST',SUM(SgstAmount) FROM dbo.PurchaseReturnLines WHERE PurchaseReturnId=@Id
  UNION ALL SELECT N'INPUT_UTGST',SUM(UtgstAmount) FROM dbo.PurchaseReturnLines WHERE PurchaseReturnId=@Id
  UNION ALL SELECT N'INPUT_IGST',SUM(IgstAmount) FROM dbo.PurchaseReturnLines WHERE PurchaseReturnId=@Id
  UNION ALL SELECT N'INPUT_CESS',SUM(CessAmount) FROM dbo.PurchaseReturnLines WHERE PurchaseReturnId=@Id;
  OPEN taxes; FETCH NEXT FROM taxes INTO @Code,@Amount;
  WHILE @@FETCH_STATUS=0
  BEGIN
   IF @Amount>0
   BEGIN
    SET @Account=(SELECT Id FROM dbo.FinancialAccounts WHERE ClientTenantId=@Tenant AND OutletId=@Outlet AND Code=@Code);
    IF @Account IS NULL THROW 51000,'Purchase return tax account is missing.',1;
    EXEC dbo.usp_Finance_PostAccounts @Tenant,@Outlet,N'PurchaseReturn',@Id,@Code,N'Purchase return GST reversal',@At,@Payable,@Account,@Amount;
   END
   FETCH NEXT FROM taxes INTO @Code,@Amount;
  END
  CLOSE taxes; DEALLOCATE taxes;
  FETCH NEXT FROM c INTO @Id,@Tenant,@Outlet,@Total,@At;
 END
 CLOSE c; DEALLOCATE c;
END;");
}
/// <summary>
/// Rollback is refused, so return identities and postings made by the trigger are kept.
/// </summary>
protected override void Down(MigrationBuilder migrationBuilder)=>throw new System.NotSupportedException("Retain purchase return identities and postings.");}
