using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20261213091000_AddFinancialJournalPageColumns")]
public class AddFinancialJournalPageColumns : Migration
{
    /// <summary>
    /// The columns the journal page reads. Those the journal already holds under another name are
    /// computed from it (the reference, the record time, the source type and id), TotalAmount is
    /// the sum of the journal's debit lines, and the rest stay NULL until something records them.
    /// Added columns leave the tenant security predicates (on ClientTenantId) and the period guard
    /// trigger (on ClientTenantId and OccurredAt) as they are; generic row copies skip computed columns.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql("""
IF OBJECT_ID(N'dbo.fn_Finance_JournalTotal', N'FN') IS NULL
    EXEC(N'CREATE FUNCTION dbo.fn_Finance_JournalTotal(@FinancialJournalId bigint) RETURNS decimal(18,2) AS
BEGIN
    RETURN (SELECT COALESCE(SUM(DebitAmount), 0) FROM dbo.FinancialJournalLines WHERE FinancialJournalId = @FinancialJournalId);
END');
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_FinancialLines_Journal' AND object_id = OBJECT_ID(N'dbo.FinancialJournalLines'))
    CREATE INDEX IX_FinancialLines_Journal ON dbo.FinancialJournalLines(FinancialJournalId) INCLUDE(DebitAmount);
""", suppressTransaction: false);
        // A separate batch, so the function exists when the column that calls it is compiled.
        migrationBuilder.Sql("""
IF COL_LENGTH(N'dbo.FinancialJournals', N'ReferenceNumber') IS NULL
    ALTER TABLE dbo.FinancialJournals ADD ReferenceNumber AS CONVERT(nvarchar(64), ReferenceId);
IF COL_LENGTH(N'dbo.FinancialJournals', N'RecordedAt') IS NULL
    ALTER TABLE dbo.FinancialJournals ADD RecordedAt AS CreatedAt;
IF COL_LENGTH(N'dbo.FinancialJournals', N'SourceModule') IS NULL
    ALTER TABLE dbo.FinancialJournals ADD SourceModule nvarchar(50) NULL;
IF COL_LENGTH(N'dbo.FinancialJournals', N'SourceType') IS NULL
    ALTER TABLE dbo.FinancialJournals ADD SourceType AS ReferenceType;
IF COL_LENGTH(N'dbo.FinancialJournals', N'SourceId') IS NULL
    ALTER TABLE dbo.FinancialJournals ADD SourceId AS ReferenceId;
IF COL_LENGTH(N'dbo.FinancialJournals', N'ShiftId') IS NULL
    ALTER TABLE dbo.FinancialJournals ADD ShiftId int NULL;
IF COL_LENGTH(N'dbo.FinancialJournals', N'PaymentMethod') IS NULL
    ALTER TABLE dbo.FinancialJournals ADD PaymentMethod nvarchar(30) NULL;
IF COL_LENGTH(N'dbo.FinancialJournals', N'PartyName') IS NULL
    ALTER TABLE dbo.FinancialJournals ADD PartyName nvarchar(200) NULL;
IF COL_LENGTH(N'dbo.FinancialJournals', N'TotalAmount') IS NULL
    ALTER TABLE dbo.FinancialJournals ADD TotalAmount AS dbo.fn_Finance_JournalTotal(Id);
IF COL_LENGTH(N'dbo.FinancialJournals', N'Status') IS NULL
    ALTER TABLE dbo.FinancialJournals ADD Status nvarchar(30) NULL;
""", suppressTransaction: false);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql("""
ALTER TABLE dbo.FinancialJournals DROP COLUMN IF EXISTS ReferenceNumber, RecordedAt, SourceModule, SourceType, SourceId, ShiftId, PaymentMethod, PartyName, TotalAmount, Status;
DROP INDEX IF EXISTS IX_FinancialLines_Journal ON dbo.FinancialJournalLines;
DROP FUNCTION IF EXISTS dbo.fn_Finance_JournalTotal;
""");
    }
}
