/*
 * Installs, through an EF Core migration, the stored procedure dbo.usp_Jobsheet_FinalizeRepair. In
 * one transaction, the procedure moves an open jobsheet to Ready for Delivery and consumes the
 * repair parts listed in a JSON array. It locks the jobsheet row, reads its outlet and checks the
 * parsed items against the tenant's active products and variants. It then checks and deducts
 * available stock only at that outlet before writing repair item rows, stock movements, the status
 * change and a history entry. Each rule violation raises error 51000, and the catch block rolls
 * back and rethrows, so callers see all of the writes or none.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable
namespace POS.Infrastructure.Migrations;

/// <summary>
/// EF Core orders migrations by the ID in the Migration attribute. This one ends in 032000, so it
/// is applied after FixFinalizeRepairLegacyStock (031000), and its CREATE OR ALTER leaves this
/// definition of the procedure in the database.
/// </summary>
[DbContext(typeof(PosDbContext))]
[Migration("20260802032000_EnforceOutletStockAuthority")]
public sealed class EnforceOutletStockAuthority : Migration
{
    /// <summary>
    /// The stock check uses ISNULL to treat a missing balance row as zero available. For example,
    /// two JSON lines for product 5 with quantities 2 and 3 are summed to 5. That total fails when
    /// no row exists at the outlet, and also when Quantity 8 minus ReservedQuantity 4 leaves 4. The
    /// UPDLOCK on the jobsheet and balance rows makes a concurrent finalize of the same rows wait
    /// until commit. The deduction uses the same grouping, but repair item and movement rows are
    /// written per JSON line. Notes are kept when the comment is blank after trimming, but the
    /// history falls back to the default text only for a null or empty comment.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
        => migrationBuilder.Sql("""
CREATE OR ALTER PROCEDURE dbo.usp_Jobsheet_FinalizeRepair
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
  IF EXISTS(SELECT 1 FROM @Items i LEFT JOIN dbo.Products p ON p.Id=i.ProductId AND p.ClientTenantId=@ClientTenantId AND p.IsActive=1 LEFT JOIN dbo.ProductVariants v ON v.Id=i.ProductVariantId AND v.ProductId=p.Id AND v.IsActive=1 WHERE p.Id IS NULL OR(i.ProductVariantId IS NOT NULL AND v.Id IS NULL)) THROW 51000,'A selected repair product is no longer available.',1;
  IF EXISTS(SELECT 1 FROM (SELECT ProductId,ProductVariantId,SUM(Quantity) AS Quantity FROM @Items GROUP BY ProductId,ProductVariantId) i LEFT JOIN dbo.InventoryBalances b WITH(UPDLOCK,ROWLOCK) ON b.ClientTenantId=@ClientTenantId AND b.OutletId=@OutletId AND b.ProductId=i.ProductId AND ((b.ProductVariantId=i.ProductVariantId) OR(b.ProductVariantId IS NULL AND i.ProductVariantId IS NULL)) WHERE ISNULL(b.Quantity-b.ReservedQuantity,0)<i.Quantity) THROW 51000,'Insufficient available stock at the jobsheet outlet for one or more repair items.',1;
  UPDATE b SET Quantity=b.Quantity-i.Quantity,UpdatedAt=SYSUTCDATETIME() FROM dbo.InventoryBalances b JOIN (SELECT ProductId,ProductVariantId,SUM(Quantity) AS Quantity FROM @Items GROUP BY ProductId,ProductVariantId) i ON i.ProductId=b.ProductId AND ((i.ProductVariantId=b.ProductVariantId) OR(i.ProductVariantId IS NULL AND b.ProductVariantId IS NULL)) WHERE b.ClientTenantId=@ClientTenantId AND b.OutletId=@OutletId;
  INSERT dbo.JobsheetRepairItems(ClientTenantId,JobsheetId,OutletId,ProductId,ProductVariantId,ProductName,VariantName,Quantity,UnitPrice,CreatedAt,CreatedBy)
  SELECT @ClientTenantId,@JobsheetId,@OutletId,i.ProductId,i.ProductVariantId,p.Name,COALESCE(v.Name,N''),i.Quantity,i.UnitPrice,SYSUTCDATETIME(),@UpdatedBy FROM @Items i JOIN dbo.Products p ON p.Id=i.ProductId LEFT JOIN dbo.ProductVariants v ON v.Id=i.ProductVariantId;
  INSERT dbo.StockMovements(ClientTenantId,OutletId,ProductId,ProductVariantId,MovementType,Quantity,ReferenceType,ReferenceId,Reason,CreatedAt)
  SELECT @ClientTenantId,@OutletId,ProductId,ProductVariantId,2,Quantity,1,@JobsheetId,N'Repair parts finalized',SYSUTCDATETIME() FROM @Items;
  UPDATE dbo.Jobsheets SET Status=N'Ready for Delivery',TechnicianNotes=CASE WHEN NULLIF(LTRIM(RTRIM(@Comment)),N'') IS NULL THEN TechnicianNotes ELSE @Comment END,UpdatedAt=SYSUTCDATETIME() WHERE Id=@JobsheetId;
  INSERT dbo.JobsheetStatusHistory(ClientTenantId,JobsheetId,FromStatus,ToStatus,Comment,UpdatedBy,CreatedAt) VALUES(@ClientTenantId,@JobsheetId,@Old,N'Ready for Delivery',COALESCE(NULLIF(@Comment,N''),N'Repair parts finalized'),@UpdatedBy,SYSUTCDATETIME());
  COMMIT;
 END TRY BEGIN CATCH IF @@TRANCOUNT>0 ROLLBACK; THROW; END CATCH
END
""", false);
    /// <summary>
    /// Down is empty, so a rollback leaves this version of the procedure in place.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder) { }
}
