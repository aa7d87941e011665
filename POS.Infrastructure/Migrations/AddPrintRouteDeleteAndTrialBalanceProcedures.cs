using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20261213090000_AddPrintRouteDeleteAndTrialBalanceProcedures")]
public class AddPrintRouteDeleteAndTrialBalanceProcedures : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // A NULL client deletes by id alone, the same scope the route get and upsert procedures use.
        migrationBuilder.Sql("""
CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_DeletePrintRoute
    @Id int,
    @ClientTenantId int = NULL
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;

    DELETE FROM dbo.PrintRoutes
    WHERE Id = @Id
      AND (@ClientTenantId IS NULL OR ClientTenantId = @ClientTenantId);
END
""");
        // One row per account of the client (of one outlet when given). Asset and Expense balances
        // are debit minus credit, the others credit minus debit; an account without lines is 0.
        migrationBuilder.Sql("""
CREATE OR ALTER PROCEDURE dbo.usp_Finance_TrialBalanceByAccount
    @ClientTenantId int,
    @OutletId int = NULL
AS
BEGIN
    SET NOCOUNT ON;

    SELECT a.Id AS AccountId,
           CASE WHEN a.AccountType IN (N'Asset', N'Expense')
                THEN COALESCE(SUM(l.DebitAmount - l.CreditAmount), 0)
                ELSE COALESCE(SUM(l.CreditAmount - l.DebitAmount), 0) END AS Balance
    FROM dbo.FinancialAccounts a
    LEFT JOIN dbo.FinancialJournalLines l ON l.FinancialAccountId = a.Id
    WHERE a.ClientTenantId = @ClientTenantId
      AND (@OutletId IS NULL OR a.OutletId = @OutletId)
    GROUP BY a.Id, a.AccountType;
END
""");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql("DROP PROCEDURE IF EXISTS dbo.usp_OwnerAdmin_DeletePrintRoute;");
        migrationBuilder.Sql("DROP PROCEDURE IF EXISTS dbo.usp_Finance_TrialBalanceByAccount;");
    }
}
