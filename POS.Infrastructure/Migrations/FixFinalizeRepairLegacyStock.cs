/*
 * Redefines dbo.usp_Jobsheet_FinalizeRepair through an EF Core migration. The procedure moves an
 * open jobsheet to Ready for Delivery and, in the same transaction, deducts the repair parts given
 * as JSON from the inventory balances of the jobsheet's outlet. Up first issues SET
 * QUOTED_IDENTIFIER ON as its own command, so the setting is in effect when SQL Server creates the
 * procedure and stores it with it. Then Up sends the procedure text, built from concatenated
 * strings with CRLF breaks. Inside, the order is: check the requested status, lock and read the
 * jobsheet, parse and validate the items, check and deduct stock, then record repair items,
 * movements, the status update and a history row.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;
namespace POS.Infrastructure.Migrations;
/// <summary>
/// Migration ID 20260802031000 sorts before EnforceOutletStockAuthority's ID, so EF applies this
/// migration first, and the later CREATE OR ALTER replaces the procedure. Validation throws 51000
/// in five cases: the status is not Ready for Delivery; no tenant jobsheet is found outside
/// Delivered and Cancelled; the JSON yields no items; a quantity is zero or negative or a price is
/// negative; or a product is inactive in the tenant or a given variant is inactive under it.
/// Variant matching treats two NULLs as equal, so a part without a variant only uses the balance
/// row that has none.
/// </summary>
[DbContext(typeof(PosDbContext)),Migration("20260802031000_FixFinalizeRepairLegacyStock")]
public sealed class FixFinalizeRepairLegacyStock:Migration
{protected override void Up(MigrationBuilder m){ m.Sql("SET QUOTED_IDENTIFIER ON;",false);
 // The stock check totals each part across item lines and requires a balance row at the
 // jobsheet's outlet, so a part with no balance row fails the check. The update deducts the same
 // per-part totals. XACT_ABORT plus the catch block roll back every step
 // if any statement fails.
 m.Sql("CREATE OR ALTER PROCEDURE dbo.usp_Jobsheet_FinalizeRepair\r\n"+
" @ClientTenantId int,@JobsheetId int,@Status nvarchar(40),@Comment nvarchar(1000),@ItemsJson nvarchar(max),@UpdatedBy nvarchar(150)\r\n"+
"AS\r\nBEGIN\r\n SET NOCOUNT ON; SET XACT_ABORT ON; SET TRANSACTION ISOLATION LEVEL READ COMMITTED;\r\n BEGIN TRY\r\n  BEGIN TRAN;\r\n"+
"  IF @Status<>N'Ready for Delivery' THROW 51000,'Choose Ready for Delivery before final save.',1;\r\n"+
"  DECLARE @Old nvarchar(40),@OutletId int;\r\n"+
"  SELECT @Old=Status,@OutletId=OutletId FROM dbo.Jobsheets WITH(UPDLOCK,ROWLOCK) WHERE Id=@JobsheetId AND ClientTenantId=@ClientTenantId AND Status NOT IN(N'Delivered',N'Cancelled');\r\n"+
"  IF @Old IS NULL THROW 51000,'Open jobsheet was not found.',1;\r\n"+
"  DECLARE @Items TABLE(ProductId int,ProductVariantId int NULL,Quantity int,UnitPrice decimal(18,2));\r\n"+
"  INSERT @Items SELECT ProductId,ProductVariantId,Quantity,UnitPrice FROM OPENJSON(@ItemsJson) WITH(ProductId int '$.ProductId',ProductVariantId int '$.ProductVariantId',Quantity int '$.Quantity',UnitPrice decimal(18,2) '$.UnitPrice');\r\n"+
"  IF NOT EXISTS(SELECT 1 FROM @Items) THROW 51000,'Add at least one repaired item.',1;\r\n"+
"  IF EXISTS(SELECT 1 FROM @Items WHERE Quantity<=0 OR UnitPrice<0) THROW 51000,'Repair item quantity or price is invalid.',1;\r\n"+
"  IF EXISTS(SELECT 1 FROM @Items i LEFT JOIN dbo.Products p ON p.Id=i.ProductId AND p.ClientTenantId=@ClientTenantId AND p.IsActive=1 LEFT JOIN dbo.ProductVariants v ON v.Id=i.ProductVariantId AND v.ProductId=p.Id AND v.IsActive=1 WHERE p.Id IS NULL OR(i.ProductVariantId IS NOT NULL AND v.Id IS NULL)) THROW 51000,'A selected repair product is no longer available.',1;\r\n"+
"  IF EXISTS(SELECT 1 FROM (SELECT ProductId,ProductVariantId,SUM(Quantity) Quantity FROM @Items GROUP BY ProductId,ProductVariantId) i LEFT JOIN dbo.InventoryBalances b WITH(UPDLOCK,ROWLOCK) ON b.ClientTenantId=@ClientTenantId AND b.OutletId=@OutletId AND b.ProductId=i.ProductId AND ((b.ProductVariantId=i.ProductVariantId) OR(b.ProductVariantId IS NULL AND i.ProductVariantId IS NULL)) WHERE b.ProductId IS NULL OR b.Quantity-b.ReservedQuantity<i.Quantity) THROW 51000,'Insufficient available stock for one or more repair items.',1;\r\n"+
"  UPDATE b SET Quantity=b.Quantity-i.Quantity,UpdatedAt=SYSUTCDATETIME() FROM dbo.InventoryBalances b JOIN (SELECT ProductId,ProductVariantId,SUM(Quantity) Quantity FROM @Items GROUP BY ProductId,ProductVariantId) i ON i.ProductId=b.ProductId AND ((i.ProductVariantId=b.ProductVariantId) OR(i.ProductVariantId IS NULL AND b.ProductVariantId IS NULL)) WHERE b.ClientTenantId=@ClientTenantId AND b.OutletId=@OutletId;\r\n"+
"  INSERT dbo.JobsheetRepairItems(ClientTenantId,JobsheetId,OutletId,ProductId,ProductVariantId,ProductName,VariantName,Quantity,UnitPrice,CreatedAt,CreatedBy)\r\n"+
"  SELECT @ClientTenantId,@JobsheetId,@OutletId,i.ProductId,i.ProductVariantId,p.Name,COALESCE(v.Name,N''),i.Quantity,i.UnitPrice,SYSUTCDATETIME(),@UpdatedBy FROM @Items i JOIN dbo.Products p ON p.Id=i.ProductId LEFT JOIN dbo.ProductVariants v ON v.Id=i.ProductVariantId;\r\n"+
"  INSERT dbo.StockMovements(ClientTenantId,OutletId,ProductId,ProductVariantId,MovementType,Quantity,ReferenceType,ReferenceId,Reason,CreatedAt)\r\n"+
"  SELECT @ClientTenantId,@OutletId,ProductId,ProductVariantId,2,Quantity,1,@JobsheetId,N'Repair parts finalized',SYSUTCDATETIME() FROM @Items;\r\n"+
"  UPDATE dbo.Jobsheets SET Status=N'Ready for Delivery',TechnicianNotes=CASE WHEN NULLIF(LTRIM(RTRIM(@Comment)),N'') IS NULL THEN TechnicianNotes ELSE @Comment END,UpdatedAt=SYSUTCDATETIME() WHERE Id=@JobsheetId;\r\n"+
"  INSERT dbo.JobsheetStatusHistory(ClientTenantId,JobsheetId,FromStatus,ToStatus,Comment,UpdatedBy,CreatedAt) VALUES(@ClientTenantId,@JobsheetId,@Old,N'Ready for Delivery',COALESCE(NULLIF(@Comment,N''),N'Repair parts finalized'),@UpdatedBy,SYSUTCDATETIME());\r\n"+
"  COMMIT;\r\n END TRY BEGIN CATCH IF @@TRANCOUNT>0 ROLLBACK; THROW; END CATCH\r\nEND",false);}
/// <summary>
/// Down runs no SQL, so reverting this migration keeps whatever procedure definition is current in
/// the database.
/// </summary>
protected override void Down(MigrationBuilder m){}}
