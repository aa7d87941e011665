/*
 * Renames every system RECEIVABLE account to "Borrow / outstanding receivables" and rewrites the
 * stored text of dbo.usp_Finance_EnsureAccounts so that accounts it creates later get the same
 * name. Down renames the rows back but leaves the procedure text as rewritten.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260809190000_PersistOutstandingReceivableAccountName")]
public sealed class PersistOutstandingReceivableAccountName : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
        => migrationBuilder.Sql(Sql);

    protected override void Down(MigrationBuilder migrationBuilder)
        => migrationBuilder.Sql(RevertSql);

    /// <summary>
    /// The procedure is rewritten only when its definition exists and still contains the old name.
    /// REPLACE changes every occurrence of that name in the text. Turning CREATE into ALTER,
    /// written with either one or three spaces, lets sp_executesql redefine the existing procedure
    /// instead of failing because it already exists.
    /// </summary>
    private const string Sql = """
UPDATE dbo.FinancialAccounts
SET Name=N'Borrow / outstanding receivables',UpdatedAt=SYSUTCDATETIME()
WHERE Code=N'RECEIVABLE' AND IsSystem=1;

DECLARE @EnsureAccounts nvarchar(max)=OBJECT_DEFINITION(OBJECT_ID(N'dbo.usp_Finance_EnsureAccounts'));
IF @EnsureAccounts IS NOT NULL AND @EnsureAccounts LIKE N'%Customer receivables%'
BEGIN
 SET @EnsureAccounts=REPLACE(@EnsureAccounts,N'Customer receivables',N'Borrow / outstanding receivables');
 SET @EnsureAccounts=REPLACE(@EnsureAccounts,N'CREATE PROCEDURE',N'ALTER PROCEDURE');
 SET @EnsureAccounts=REPLACE(@EnsureAccounts,N'CREATE   PROCEDURE',N'ALTER PROCEDURE');
 EXEC sys.sp_executesql @EnsureAccounts;
END;
""";

    private const string RevertSql = """
UPDATE dbo.FinancialAccounts
SET Name=N'Customer receivables',UpdatedAt=SYSUTCDATETIME()
WHERE Code=N'RECEIVABLE' AND IsSystem=1;
""";
}
