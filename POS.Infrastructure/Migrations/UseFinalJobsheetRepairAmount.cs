/*
 * Drops repair from the jobsheet delivery's positive-total guard, its amount due and its stored
 * RepairAmount, and from the payment completion ceiling. Each deployed procedure's text is edited
 * and run again as an ALTER.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;
#nullable disable
namespace POS.Infrastructure.Migrations
{
    [DbContext(typeof(PosDbContext))]
    [Migration("20260810090000_UseFinalJobsheetRepairAmount")]
    public sealed class UseFinalJobsheetRepairAmount : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Only the exact text 'CREATE PROCEDURE', found case-insensitively, is swapped for
            // 'ALTER PROCEDURE'. Where the old fragments are already gone, REPLACE leaves the text
            // unchanged and the ALTER reapplies the current body. The guard now tests parts alone,
            // so parts of 0 with repair of 200 meets it.
            migrationBuilder.Sql(@"DECLARE @deliver nvarchar(max)=OBJECT_DEFINITION(OBJECT_ID('dbo.usp_Jobsheet_Deliver'));
IF @deliver IS NULL THROW 51500,'Jobsheet delivery procedure is missing.',1;
SET @deliver=STUFF(@deliver,CHARINDEX('CREATE PROCEDURE',UPPER(@deliver)),LEN('CREATE PROCEDURE'),'ALTER PROCEDURE');
SET @deliver=REPLACE(@deliver,'IF @Repair+@Parts<=0','IF @Parts<=0');
SET @deliver=REPLACE(@deliver,'SET @Due=CASE WHEN @Repair+@Parts-@Advance<0 THEN 0 ELSE @Repair+@Parts-@Advance END','SET @Due=CASE WHEN @Parts-@Advance<0 THEN 0 ELSE @Parts-@Advance END');
SET @deliver=REPLACE(@deliver,'@OutletId,@Repair,@Parts,@Advance,@CashAmount','@OutletId,0,@Parts,@Advance,@CashAmount');
EXEC sys.sp_executesql @deliver;

DECLARE @complete nvarchar(max)=OBJECT_DEFINITION(OBJECT_ID('dbo.usp_Payments_Complete'));
IF @complete IS NULL THROW 51501,'Payment completion procedure is missing.',1;
SET @complete=STUFF(@complete,CHARINDEX('CREATE PROCEDURE',UPPER(@complete)),LEN('CREATE PROCEDURE'),'ALTER PROCEDURE');
SET @complete=REPLACE(@complete,'@Expected>@Repair+@Parts-@Advance-@Gateway+0.01','@Expected>@Parts-@Advance-@Gateway+0.01');
EXEC sys.sp_executesql @complete;");
        }
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
