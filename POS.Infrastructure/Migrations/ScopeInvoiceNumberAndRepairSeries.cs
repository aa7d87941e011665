/*
 * Moves invoice-number uniqueness from a table-wide index to one scoped by tenant and outlet, and
 * replaces two procedures built on the per-outlet series settings. The number generator hands out
 * the next invoice or KOT number under row locks and advances the stored counter in the same
 * transaction. The settings procedure only reads, showing each outlet's upcoming numbers and a
 * preview string. Both take prefix, padding and counters from the same InvoiceSeriesSettings rows,
 * so edits there reach both.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using POS.Infrastructure.Data;

#nullable disable
namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))] [Migration("20260720153000_ScopeInvoiceNumberAndRepairSeries")]
public class ScopeInvoiceNumberAndRepairSeries : Migration
{
 protected override void Up(MigrationBuilder migrationBuilder)
 {
 // Each old index name is dropped only if present, so this step runs whichever of them exists. The
 // new unique index lets different outlets or tenants reuse an invoice number but rejects a repeat
 // within one tenant and outlet. Creating it fails if current rows already hold such a repeat.
 migrationBuilder.Sql("""
IF EXISTS (SELECT 1 FROM sys.indexes WHERE object_id=OBJECT_ID(N'dbo.Invoices') AND name=N'UX_Invoices_InvoiceNumber')
    DROP INDEX UX_Invoices_InvoiceNumber ON dbo.Invoices;
IF EXISTS (SELECT 1 FROM sys.indexes WHERE object_id=OBJECT_ID(N'dbo.Invoices') AND name=N'IX_Invoices_InvoiceNumber')
    DROP INDEX IX_Invoices_InvoiceNumber ON dbo.Invoices;
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id=OBJECT_ID(N'dbo.Invoices') AND name=N'IX_Invoices_ClientTenantId_OutletId_InvoiceNumber')
    CREATE UNIQUE INDEX IX_Invoices_ClientTenantId_OutletId_InvoiceNumber
        ON dbo.Invoices(ClientTenantId, OutletId, InvoiceNumber);
""");

 // Returns one row with the number, or raises 51002 to 51007; any error rolls back the transaction
 // and is rethrown. A null tenant id skips the tenant match in the outlet check. Rows are read
 // with UPDLOCK and HOLDLOCK inside the transaction, so concurrent calls for one outlet wait
 // rather than share a counter. The output is the prefix, a hyphen and the zero-padded counter:
 // prefix KOT, next 7 and padding 4 give KOT-0007 and store 8, while next 10000 raises 51007. For
 // invoices, numbers already used at the outlet are skipped: next 12 with 12 and 13 taken yields
 // the 14 form and stores 15.
 migrationBuilder.Sql("""
CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_GetNextSeriesNumber
    @OutletId INT,
    @SeriesType NVARCHAR(20),
    @ClientTenantId INT = NULL
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;

        IF NOT EXISTS (SELECT 1 FROM dbo.Outlets WHERE Id=@OutletId AND (@ClientTenantId IS NULL OR ClientTenantId=@ClientTenantId))
            THROW 51002, 'Outlet was not found for this client.', 1;

        IF NOT EXISTS (SELECT 1 FROM dbo.InvoiceSeriesSettings WITH (UPDLOCK,HOLDLOCK) WHERE OutletId=@OutletId AND IsActive=1)
            THROW 51005, 'Active invoice and KOT series settings were not found for this outlet.', 1;

        DECLARE @Prefix NVARCHAR(12), @NextNumber BIGINT, @Padding INT,
                @Digits NVARCHAR(20), @GeneratedNumber NVARCHAR(40);

        IF UPPER(@SeriesType)=N'KOT'
        BEGIN
            SELECT @Prefix=KotPrefix,@NextNumber=NextKotNumber,@Padding=KotPadding
            FROM dbo.InvoiceSeriesSettings WITH (UPDLOCK,HOLDLOCK,ROWLOCK)
            WHERE OutletId=@OutletId AND IsActive=1;
            IF @NextNumber IS NULL THROW 51003, 'Active KOT series settings were not found for this outlet.', 1;
            SET @Digits=CONVERT(NVARCHAR(20),@NextNumber);
            IF LEN(@Digits)>@Padding THROW 51007, 'KOT number exceeded the configured padding for this outlet.', 1;
            SET @GeneratedNumber=CONCAT(@Prefix,N'-',RIGHT(REPLICATE(N'0',@Padding)+@Digits,@Padding));
            UPDATE dbo.InvoiceSeriesSettings SET NextKotNumber=@NextNumber+1,UpdatedAt=SYSUTCDATETIME()
            WHERE OutletId=@OutletId AND IsActive=1;
        END
        ELSE IF UPPER(@SeriesType)=N'INVOICE'
        BEGIN
            SELECT @Prefix=InvoicePrefix,@NextNumber=NextInvoiceNumber,@Padding=InvoicePadding
            FROM dbo.InvoiceSeriesSettings WITH (UPDLOCK,HOLDLOCK,ROWLOCK)
            WHERE OutletId=@OutletId AND IsActive=1;
            IF @NextNumber IS NULL THROW 51004, 'Active invoice series settings were not found for this outlet.', 1;

            WHILE 1=1
            BEGIN
                SET @Digits=CONVERT(NVARCHAR(20),@NextNumber);
                IF LEN(@Digits)>@Padding THROW 51007, 'Invoice number exceeded the configured padding for this outlet.', 1;
                SET @GeneratedNumber=CONCAT(@Prefix,N'-',RIGHT(REPLICATE(N'0',@Padding)+@Digits,@Padding));
                IF NOT EXISTS (SELECT 1 FROM dbo.Invoices WITH (UPDLOCK,HOLDLOCK) WHERE OutletId=@OutletId AND InvoiceNumber=@GeneratedNumber)
                    BREAK;
                SET @NextNumber=@NextNumber+1;
            END

            UPDATE dbo.InvoiceSeriesSettings SET NextInvoiceNumber=@NextNumber+1,UpdatedAt=SYSUTCDATETIME()
            WHERE OutletId=@OutletId AND IsActive=1;
        END
        ELSE THROW 51006, 'Unsupported series type.', 1;

        COMMIT TRANSACTION;
        SELECT @GeneratedNumber AS GeneratedNumber;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT>0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END;
""");

 // Changes no rows and shows what the next numbers would be today. Under Daily, Monthly or Yearly
 // reset, a counter whose stored reset key differs from today's key is shown as 1, and a null key
 // counts as current. The date token selects part of today's server-local date, and an unknown
 // token drops the date segment with its hyphen. Prefix INV, no token, next 42 and padding 5
 // preview as INV-00042, and numbers longer than the padding show in full. A null tenant id lists
 // all tenants.
 migrationBuilder.Sql("""
CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_GetInvoiceSeriesSettings
    @ClientTenantId int = NULL
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @Today date=CONVERT(date,SYSDATETIME());
    DECLARE @Date112 nvarchar(8)=CONVERT(nvarchar(8),@Today,112);
    DECLARE @DailyKey nvarchar(12)=@Date112;
    DECLARE @MonthlyKey nvarchar(12)=LEFT(@Date112,6);
    DECLARE @YearlyKey nvarchar(12)=CONVERT(nvarchar(4),YEAR(@Today));

    SELECT s.Id,s.OutletId,o.Name OutletName,o.Code OutletCode,
           s.InvoicePrefix,s.InvoiceDateToken,n.InvoiceNextNumber NextInvoiceNumber,s.InvoicePadding,
           s.KotPrefix,s.KotDateToken,n.KotNextNumber NextKotNumber,s.KotPadding,s.ResetFrequency,s.IsActive,
           CONCAT(s.InvoicePrefix,CASE WHEN d.InvoiceDatePart=N'' THEN N'' ELSE CONCAT(N'-',d.InvoiceDatePart) END,N'-',p.InvoiceNumberText) InvoicePreview,
           CONCAT(s.KotPrefix,CASE WHEN d.KotDatePart=N'' THEN N'' ELSE CONCAT(N'-',d.KotDatePart) END,N'-',p.KotNumberText) KotPreview
    FROM dbo.InvoiceSeriesSettings s
    INNER JOIN dbo.Outlets o ON o.Id=s.OutletId
    CROSS APPLY (SELECT
        CASE WHEN s.ResetFrequency=N'Daily' AND ISNULL(s.LastInvoiceResetKey,@DailyKey)<>@DailyKey THEN 1 WHEN s.ResetFrequency=N'Monthly' AND ISNULL(s.LastInvoiceResetKey,@MonthlyKey)<>@MonthlyKey THEN 1 WHEN s.ResetFrequency=N'Yearly' AND ISNULL(s.LastInvoiceResetKey,@YearlyKey)<>@YearlyKey THEN 1 ELSE s.NextInvoiceNumber END,
        CASE WHEN s.ResetFrequency=N'Daily' AND ISNULL(s.LastKotResetKey,@DailyKey)<>@DailyKey THEN 1 WHEN s.ResetFrequency=N'Monthly' AND ISNULL(s.LastKotResetKey,@MonthlyKey)<>@MonthlyKey THEN 1 WHEN s.ResetFrequency=N'Yearly' AND ISNULL(s.LastKotResetKey,@YearlyKey)<>@YearlyKey THEN 1 ELSE s.NextKotNumber END
    ) n(InvoiceNextNumber,KotNextNumber)
    CROSS APPLY (SELECT
        CASE s.InvoiceDateToken WHEN N'yyyyMMdd' THEN @Date112 WHEN N'yyMMdd' THEN RIGHT(@Date112,6) WHEN N'yyyyMM' THEN LEFT(@Date112,6) WHEN N'yyMM' THEN SUBSTRING(@Date112,3,4) WHEN N'yyyy' THEN LEFT(@Date112,4) WHEN N'yy' THEN SUBSTRING(@Date112,3,2) WHEN N'MMdd' THEN RIGHT(@Date112,4) WHEN N'dd' THEN RIGHT(@Date112,2) ELSE N'' END,
        CASE s.KotDateToken WHEN N'yyyyMMdd' THEN @Date112 WHEN N'yyMMdd' THEN RIGHT(@Date112,6) WHEN N'yyyyMM' THEN LEFT(@Date112,6) WHEN N'yyMM' THEN SUBSTRING(@Date112,3,4) WHEN N'yyyy' THEN LEFT(@Date112,4) WHEN N'yy' THEN SUBSTRING(@Date112,3,2) WHEN N'MMdd' THEN RIGHT(@Date112,4) WHEN N'dd' THEN RIGHT(@Date112,2) ELSE N'' END
    ) d(InvoiceDatePart,KotDatePart)
    CROSS APPLY (SELECT
        CASE WHEN LEN(CONVERT(nvarchar(20),n.InvoiceNextNumber))>=s.InvoicePadding THEN CONVERT(nvarchar(20),n.InvoiceNextNumber) ELSE RIGHT(REPLICATE(N'0',s.InvoicePadding)+CONVERT(nvarchar(20),n.InvoiceNextNumber),s.InvoicePadding) END,
        CASE WHEN LEN(CONVERT(nvarchar(20),n.KotNextNumber))>=s.KotPadding THEN CONVERT(nvarchar(20),n.KotNextNumber) ELSE RIGHT(REPLICATE(N'0',s.KotPadding)+CONVERT(nvarchar(20),n.KotNextNumber),s.KotPadding) END
    ) p(InvoiceNumberText,KotNumberText)
    WHERE (@ClientTenantId IS NULL OR s.ClientTenantId=@ClientTenantId)
    ORDER BY o.Name;
END;
""");
 }

 protected override void Down(MigrationBuilder migrationBuilder)
 {
 // Down restores only a plain, non-unique index on InvoiceNumber. The UX_ index is not recreated,
 // and both procedures stay as Up left them.
 migrationBuilder.Sql("""
IF EXISTS (SELECT 1 FROM sys.indexes WHERE object_id=OBJECT_ID(N'dbo.Invoices') AND name=N'IX_Invoices_ClientTenantId_OutletId_InvoiceNumber')
    DROP INDEX IX_Invoices_ClientTenantId_OutletId_InvoiceNumber ON dbo.Invoices;
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id=OBJECT_ID(N'dbo.Invoices') AND name=N'IX_Invoices_InvoiceNumber')
    CREATE INDEX IX_Invoices_InvoiceNumber ON dbo.Invoices(InvoiceNumber);
""");
 }
}
