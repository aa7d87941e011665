/*
 * Rewrites the deployed jobsheet delivery and payment completion procedures so the amount due
 * comes from parts and advance only. Repair is no longer counted and is stored as 0 in the
 * delivery row. Each procedure's text is read, edited by string replacement and run again as an
 * ALTER.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;
#nullable disable
namespace POS.Infrastructure.Migrations
{
    [DbContext(typeof(PosDbContext))]
    [Migration("20260810093000_EnforceFinalJobsheetRepairAmount")]
    public sealed class EnforceFinalJobsheetRepairAmount : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // STUFF replaces everything from the first character through the end of the first
            // 'PROCEDURE' with 'ALTER PROCEDURE', so 'CREATE PROCEDURE dbo.x' loses its 16 leading
            // characters whatever form the header takes. Example: repair 200, parts 300 and
            // advance 100 now give a due of 200 instead of 400. Payment completion then allows up
            // to parts minus advance minus gateway plus 0.01.
            migrationBuilder.Sql(@"DECLARE @deliver nvarchar(max)=OBJECT_DEFINITION(OBJECT_ID('dbo.usp_Jobsheet_Deliver'));
IF @deliver IS NULL THROW 51500,'Jobsheet delivery procedure is missing.',1;
SET @deliver=STUFF(@deliver,1,CHARINDEX('PROCEDURE',UPPER(@deliver))+LEN('PROCEDURE')-1,'ALTER PROCEDURE');
SET @deliver=REPLACE(@deliver,'IF @Repair+@Parts<=0','IF @Parts<=0');
SET @deliver=REPLACE(@deliver,'SET @Due=CASE WHEN @Repair+@Parts-@Advance<0 THEN 0 ELSE @Repair+@Parts-@Advance END','SET @Due=CASE WHEN @Parts-@Advance<0 THEN 0 ELSE @Parts-@Advance END');
SET @deliver=REPLACE(@deliver,'@OutletId,@Repair,@Parts,@Advance,@CashAmount','@OutletId,0,@Parts,@Advance,@CashAmount');
EXEC sys.sp_executesql @deliver;

DECLARE @complete nvarchar(max)=OBJECT_DEFINITION(OBJECT_ID('dbo.usp_Payments_Complete'));
IF @complete IS NULL THROW 51501,'Payment completion procedure is missing.',1;
SET @complete=STUFF(@complete,1,CHARINDEX('PROCEDURE',UPPER(@complete))+LEN('PROCEDURE')-1,'ALTER PROCEDURE');
SET @complete=REPLACE(@complete,'@Expected>@Repair+@Parts-@Advance-@Gateway+0.01','@Expected>@Parts-@Advance-@Gateway+0.01');
EXEC sys.sp_executesql @complete;");
        }
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
