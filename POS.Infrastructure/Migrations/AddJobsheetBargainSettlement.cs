/*
 * Adds a BargainAmount column to jobsheet deliveries and rewrites the stored delivery procedure so
 * that a bargain discount can be passed in, is refused when negative, lowers the balance and is
 * saved with the delivery row. The procedure's current text is read from the database, patched by
 * exact string replacement and run again as an ALTER. Each replaced fragment must match the
 * deployed text character for character, or that edit is quietly skipped.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;
#nullable disable
namespace POS.Infrastructure.Migrations
{
    [DbContext(typeof(PosDbContext))]
    [Migration("20260810113000_AddJobsheetBargainSettlement")]
    public sealed class AddJobsheetBargainSettlement : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Worked example: due 500, cash 300, online 100 and bargain 100 give a balance of
            // 500-300-100-100=0. The new parameter has no default, so callers must pass it. The
            // advance-only insert stores 0 in the new column, keeping its values in line with the
            // widened column list.
            migrationBuilder.Sql(@"IF COL_LENGTH('dbo.JobsheetDeliveries','BargainAmount') IS NULL
    ALTER TABLE dbo.JobsheetDeliveries ADD BargainAmount decimal(18,2) NOT NULL CONSTRAINT DF_JobsheetDeliveries_BargainAmount DEFAULT(0);

DECLARE @deliver nvarchar(max)=OBJECT_DEFINITION(OBJECT_ID('dbo.usp_Jobsheet_Deliver'));
IF @deliver IS NULL THROW 51600,'Jobsheet delivery procedure is missing.',1;
SET @deliver=STUFF(@deliver,1,CHARINDEX('PROCEDURE',UPPER(@deliver))+LEN('PROCEDURE')-1,'ALTER PROCEDURE');
IF CHARINDEX('@BargainAmount',@deliver)=0
BEGIN
    SET @deliver=REPLACE(@deliver,'@IsOutstanding bit,@Comment','@IsOutstanding bit,@BargainAmount decimal(18,2),@Comment');
    SET @deliver=REPLACE(@deliver,'IF @CashAmount<0 OR @OnlineAmount<0 OR @ReturnAmount<0','IF @BargainAmount<0 THROW 51601,''Bargain discount cannot be negative.'',1;IF @CashAmount<0 OR @OnlineAmount<0 OR @ReturnAmount<0');
    SET @deliver=REPLACE(@deliver,'SET @Balance=@Due-@CashAmount-@OnlineAmount;','SET @Balance=@Due-@CashAmount-@OnlineAmount-@BargainAmount;');
    SET @deliver=REPLACE(@deliver,'IF @IsOutstanding=1 AND (@Balance<=0 OR @ReturnAmount<>0)','IF @IsOutstanding=1 AND (@Balance<=0 OR @ReturnAmount<>0 OR @BargainAmount<>0)');
    SET @deliver=REPLACE(@deliver,'JobsheetDeliveries(ClientTenantId,JobsheetId,OutletId,RepairAmount,PartsAmount,AdvanceAdjusted,CashAmount,OnlineAmount,ReturnAmount,BalanceAmount,IsOutstanding,Comment','JobsheetDeliveries(ClientTenantId,JobsheetId,OutletId,RepairAmount,PartsAmount,AdvanceAdjusted,CashAmount,OnlineAmount,ReturnAmount,BargainAmount,BalanceAmount,IsOutstanding,Comment');
    SET @deliver=REPLACE(@deliver,'@CashAmount,@OnlineAmount,@ReturnAmount,CASE WHEN @IsOutstanding=1','@CashAmount,@OnlineAmount,@ReturnAmount,@BargainAmount,CASE WHEN @IsOutstanding=1');
    SET @deliver=REPLACE(@deliver,'@Advance,0,0,@ReturnAmount,0,0,@Comment','@Advance,0,0,@ReturnAmount,0,0,0,@Comment');
END
EXEC sys.sp_executesql @deliver;");
        }
        protected override void Down(MigrationBuilder migrationBuilder) { }
    }
}
