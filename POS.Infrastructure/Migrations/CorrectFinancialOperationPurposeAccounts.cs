/*
 * Repoints each posted financial operation's counter account to the active account in the same
 * tenant and outlet whose Code matches the operation's type and category. Two statements run in
 * order. The first rewrites lines of the operation's 'POST' journal that still reference the old
 * counter account. The second then updates FinancialOperations.CounterAccountId. This order is
 * required because the journal-line update finds lines through the operation's current
 * CounterAccountId, which the second statement overwrites. Operations with no matching active
 * account are left unchanged.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260808123000_CorrectFinancialOperationPurposeAccounts")]
public sealed class CorrectFinancialOperationPurposeAccounts : Migration
{
    /// <summary>
    /// Both statements share one SQL batch and run inside the migration transaction, because
    /// suppressTransaction is false.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The Expected CTE is repeated in both statements, so its mapping must stay identical in
        // each. For example, MoneyIn with LOAN_RECEIVED maps to LOAN_PAYABLE, and an unlisted
        // MoneyIn category maps to OTHER_INCOME. Any other non-Payroll, non-advance,
        // non-reimbursement type with TAX_PAYMENT maps to OUTPUT_TAX, otherwise to
        // OPERATING_EXPENSE. A NULL CounterAccountId fails the <> test, so that row is skipped.
        // The leading semicolons end any prior statement before WITH.
        migrationBuilder.Sql(
            """
            ;WITH Expected AS(
             SELECT f.Id OperationId,f.ClientTenantId,f.OutletId,f.CounterAccountId,
              CASE
               WHEN f.OperationType='Payroll' THEN 'SALARY_EXPENSE'
               WHEN f.OperationType='EmployeeAdvance' THEN 'EMPLOYEE_ADVANCE'
               WHEN f.OperationType='Reimbursement' THEN 'OPERATING_EXPENSE'
               WHEN f.OperationType='MoneyIn' THEN CASE f.Category WHEN 'OWNER_CAPITAL' THEN 'CAPITAL' WHEN 'CUSTOMER_ADVANCE' THEN 'CUSTOMER_ADVANCE' WHEN 'LOAN_RECEIVED' THEN 'LOAN_PAYABLE' WHEN 'SUPPLIER_REFUND' THEN 'PURCHASE_RETURN' ELSE 'OTHER_INCOME' END
               ELSE CASE f.Category WHEN 'OWNER_DRAWING' THEN 'DRAWINGS' WHEN 'SUPPLIER_PAYMENT' THEN 'SUPPLIER_PAYABLE' WHEN 'TAX_PAYMENT' THEN 'OUTPUT_TAX' WHEN 'OTHER_EXPENSE' THEN 'OTHER_EXPENSE' ELSE 'OPERATING_EXPENSE' END
              END ExpectedCode
             FROM dbo.FinancialOperations f WHERE f.Status='Posted'
            ), Fix AS(
             SELECT e.OperationId,e.CounterAccountId OldAccountId,a.Id NewAccountId
             FROM Expected e JOIN dbo.FinancialAccounts a ON a.ClientTenantId=e.ClientTenantId AND a.OutletId=e.OutletId AND a.Code=e.ExpectedCode AND a.IsActive=1
             WHERE e.CounterAccountId<>a.Id
            )
            UPDATE l SET FinancialAccountId=f.NewAccountId
            FROM dbo.FinancialJournalLines l
            JOIN dbo.FinancialJournals j ON j.Id=l.FinancialJournalId AND j.ReferenceType='FinancialOperation' AND j.PostingKey='POST'
            JOIN Fix f ON f.OperationId=j.ReferenceId AND l.FinancialAccountId=f.OldAccountId;

            ;WITH Expected AS(
             SELECT f.Id OperationId,f.CounterAccountId,
              CASE
               WHEN f.OperationType='Payroll' THEN 'SALARY_EXPENSE'
               WHEN f.OperationType='EmployeeAdvance' THEN 'EMPLOYEE_ADVANCE'
               WHEN f.OperationType='Reimbursement' THEN 'OPERATING_EXPENSE'
               WHEN f.OperationType='MoneyIn' THEN CASE f.Category WHEN 'OWNER_CAPITAL' THEN 'CAPITAL' WHEN 'CUSTOMER_ADVANCE' THEN 'CUSTOMER_ADVANCE' WHEN 'LOAN_RECEIVED' THEN 'LOAN_PAYABLE' WHEN 'SUPPLIER_REFUND' THEN 'PURCHASE_RETURN' ELSE 'OTHER_INCOME' END
               ELSE CASE f.Category WHEN 'OWNER_DRAWING' THEN 'DRAWINGS' WHEN 'SUPPLIER_PAYMENT' THEN 'SUPPLIER_PAYABLE' WHEN 'TAX_PAYMENT' THEN 'OUTPUT_TAX' WHEN 'OTHER_EXPENSE' THEN 'OTHER_EXPENSE' ELSE 'OPERATING_EXPENSE' END
              END ExpectedCode
             FROM dbo.FinancialOperations f WHERE f.Status='Posted'
            )
            UPDATE f SET CounterAccountId=a.Id
            FROM dbo.FinancialOperations f
            JOIN Expected e ON e.OperationId=f.Id
            JOIN dbo.FinancialAccounts a ON a.ClientTenantId=f.ClientTenantId AND a.OutletId=f.OutletId AND a.Code=e.ExpectedCode AND a.IsActive=1
            WHERE f.CounterAccountId<>a.Id;
            """, false);
    }

    /// <summary>
    /// Empty, so the remapped accounts and journal lines are not restored on rollback.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
    }
}
