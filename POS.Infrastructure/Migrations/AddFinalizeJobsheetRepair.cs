/*
 * Creates a stored procedure that finalizes an open jobsheet's repair in one transaction, moving
 * it to Ready for Delivery while recording the parts used. It first locks the jobsheet row, then
 * reads the item list from JSON into a table variable and checks it. For each item it makes sure
 * an outlet inventory balance exists and is raised to cover the product or variant stock count,
 * calls usp_Jobsheet_AddRepairItem, and then deducts the quantity from that stock count. Finally
 * it updates the jobsheet and writes a status history row. Down drops only this procedure.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

namespace POS.Infrastructure.Migrations;

/// <summary>
/// The migration id's prefix sorts it after the other three migrations here, so their tables and
/// procedures already exist when it runs.
/// </summary>
[DbContext(typeof(PosDbContext))]
[Migration("20260802030000_AddFinalizeJobsheetRepair")]
public sealed class AddFinalizeJobsheetRepair : Migration
{
    protected override void Up(MigrationBuilder m)
    {
        // UPDLOCK keeps the jobsheet row locked until COMMIT, so two finalizations of the same
        // jobsheet run one after the other. Any item with a quantity of zero or less, or a
        // negative price, fails the whole call. The balance step raises Quantity only when
        // available stock (Quantity minus ReservedQuantity) is below the product's count. For
        // example, Quantity 5, Reserved 2 and a stock count of 10 give an available 3, which is
        // below 10, so Quantity becomes 12. A blank comment keeps TechnicianNotes, and the history
        // row falls back to 'Repair parts finalized'. On error the CATCH closes and frees the
        // cursor if it is still open, rolls back and rethrows.
        m.Sql(@"CREATE OR ALTER PROCEDURE dbo.usp_Jobsheet_FinalizeRepair
 @ClientTenantId int,@JobsheetId int,@Status nvarchar(40),@Comment nvarchar(1000),@ItemsJson nvarchar(max),@UpdatedBy nvarchar(150)
AS
BEGIN
 SET NOCOUNT ON; SET XACT_ABORT ON; SET TRANSACTION ISOLATION LEVEL READ COMMITTED;
 BEGIN TRY
  BEGIN TRAN;
  IF @Status<>N'Ready for Delivery' THROW 51000,'Choose Ready for Delivery before final save.',1;
  DECLARE @Old nvarchar(40),@OutletId int;
  SELECT @Old=Status,@OutletId=OutletId FROM dbo.Jobsheets WITH(UPDLOCK,ROWLOCK) WHERE Id=@JobsheetId AND ClientTenantId=@ClientTenantId AND Status NOT IN(N'Delivered',N'Cancelled');
  IF @Old IS NULL THROW 51000,'Open jobsheet was not found.',1;
  DECLARE @Items TABLE(ProductId int,ProductVariantId int NULL,Quantity int,UnitPrice decimal(18,2));
  INSERT @Items SELECT ProductId,ProductVariantId,Quantity,UnitPrice FROM OPENJSON(@ItemsJson) WITH(ProductId int '$.ProductId',ProductVariantId int '$.ProductVariantId',Quantity int '$.Quantity',UnitPrice decimal(18,2) '$.UnitPrice');
  IF NOT EXISTS(SELECT 1 FROM @Items) THROW 51000,'Add at least one repaired item.',1;
  IF EXISTS(SELECT 1 FROM @Items WHERE Quantity<=0 OR UnitPrice<0) THROW 51000,'Repair item quantity or price is invalid.',1;
  DECLARE @P int,@V int,@Q int,@Price decimal(18,2);
  DECLARE c CURSOR LOCAL FAST_FORWARD FOR SELECT ProductId,ProductVariantId,Quantity,UnitPrice FROM @Items;
  OPEN c; FETCH NEXT FROM c INTO @P,@V,@Q,@Price;
  WHILE @@FETCH_STATUS=0
  BEGIN
   IF NOT EXISTS(SELECT 1 FROM dbo.InventoryBalances WHERE ClientTenantId=@ClientTenantId AND OutletId=@OutletId AND ProductId=@P AND ((ProductVariantId=@V) OR(ProductVariantId IS NULL AND @V IS NULL)))
    INSERT dbo.InventoryBalances(ClientTenantId,OutletId,ProductId,ProductVariantId,Quantity,ReservedQuantity,UpdatedAt)
    SELECT @ClientTenantId,@OutletId,@P,@V,CASE WHEN @V IS NULL THEN p.StockQuantity ELSE v.StockQuantity END,0,SYSUTCDATETIME() FROM dbo.Products p LEFT JOIN dbo.ProductVariants v ON v.Id=@V AND v.ProductId=p.Id WHERE p.Id=@P AND p.ClientTenantId=@ClientTenantId;
   UPDATE ib SET Quantity=src.LegacyQuantity+ib.ReservedQuantity,UpdatedAt=SYSUTCDATETIME() FROM dbo.InventoryBalances ib CROSS APPLY(SELECT CASE WHEN @V IS NULL THEN p.StockQuantity ELSE v.StockQuantity END LegacyQuantity FROM dbo.Products p LEFT JOIN dbo.ProductVariants v ON v.Id=@V AND v.ProductId=p.Id WHERE p.Id=@P)src WHERE ib.ClientTenantId=@ClientTenantId AND ib.OutletId=@OutletId AND ib.ProductId=@P AND ((ib.ProductVariantId=@V) OR(ib.ProductVariantId IS NULL AND @V IS NULL)) AND ib.Quantity-ib.ReservedQuantity<src.LegacyQuantity;
   EXEC dbo.usp_Jobsheet_AddRepairItem @ClientTenantId,@JobsheetId,@P,@V,@Q,@Price,@UpdatedBy;
   IF @V IS NULL UPDATE dbo.Products SET StockQuantity=StockQuantity-@Q WHERE Id=@P AND StockQuantity>=@Q;
   ELSE UPDATE dbo.ProductVariants SET StockQuantity=StockQuantity-@Q WHERE Id=@V AND ProductId=@P AND StockQuantity>=@Q;
   FETCH NEXT FROM c INTO @P,@V,@Q,@Price;
  END
  CLOSE c; DEALLOCATE c;
  UPDATE dbo.Jobsheets SET Status=N'Ready for Delivery',TechnicianNotes=CASE WHEN NULLIF(LTRIM(RTRIM(@Comment)),N'') IS NULL THEN TechnicianNotes ELSE @Comment END,UpdatedAt=SYSUTCDATETIME() WHERE Id=@JobsheetId;
  INSERT dbo.JobsheetStatusHistory(ClientTenantId,JobsheetId,FromStatus,ToStatus,Comment,UpdatedBy,CreatedAt) VALUES(@ClientTenantId,@JobsheetId,@Old,N'Ready for Delivery',COALESCE(NULLIF(@Comment,N''),N'Repair parts finalized'),@UpdatedBy,SYSUTCDATETIME());
  COMMIT;
 END TRY
 BEGIN CATCH
  IF CURSOR_STATUS('local','c')>=0 CLOSE c; IF CURSOR_STATUS('local','c')>-3 DEALLOCATE c; IF @@TRANCOUNT>0 ROLLBACK; THROW;
 END CATCH
END");
    }

    /// <summary>
    /// Down leaves usp_Jobsheet_AddRepairItem, the tables and any rows written by earlier calls in
    /// place.
    /// </summary>
    protected override void Down(MigrationBuilder m)
    {
        m.Sql(@"DROP PROCEDURE IF EXISTS dbo.usp_Jobsheet_FinalizeRepair;");
    }
}
