/*
 * Redefines usp_OwnerAdmin_GetNextSeriesNumber, which hands out the next KOT or invoice number for
 * an outlet inside one transaction. When a tenant is given, it first confirms the outlet belongs
 * to that tenant. It then locks the outlet's active InvoiceSeriesSettings row so concurrent
 * callers wait their turn, and restarts the counter at 1 when the Daily, Monthly or Yearly reset
 * key has changed. After formatting the number, it stores the next counter and the current reset
 * key before committing. The caller reads the result as a single GeneratedNumber column, and any
 * error rolls back and is rethrown with its original number.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;
#nullable disable
namespace POS.Infrastructure.Migrations;
/// <summary>
/// Numbers are built from the prefix, an optional dash plus a date part chosen by the token from
/// the server's local date, a dash, and the counter left-padded with zeros: prefix INV, no token,
/// counter 42 and padding 4 give INV-0042. A counter wider than the padding, such as 10000 at
/// padding 4, throws 51007, and a result over 32 characters throws 51008. Invoice numbers already
/// used at the outlet are skipped by incrementing until a free one is found; KOT numbers are not
/// checked. A reset happens only when a key was stored before, so the first call just records the
/// key.
/// </summary>
[DbContext(typeof(PosDbContext)),Migration("20260810123000_RestoreConfiguredDocumentSeriesGeneration")]
public sealed class RestoreConfiguredDocumentSeriesGeneration:Migration
{protected override void Up(MigrationBuilder migrationBuilder){migrationBuilder.Sql(@"CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_GetNextSeriesNumber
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

        DECLARE @Prefix nvarchar(24),@DateToken nvarchar(20),@DatePart nvarchar(12),
                @NextNumber bigint,@Padding int,@Digits nvarchar(20),@GeneratedNumber nvarchar(40),
                @ResetFrequency nvarchar(20),@StoredResetKey nvarchar(12),@CurrentResetKey nvarchar(12),
                @Today date=CONVERT(date,SYSDATETIME()),@Date112 nvarchar(8)=CONVERT(nvarchar(8),SYSDATETIME(),112);

        IF UPPER(@SeriesType)=N'KOT'
        BEGIN
            SELECT @Prefix=KotPrefix,@DateToken=KotDateToken,@NextNumber=NextKotNumber,@Padding=KotPadding,
                   @ResetFrequency=ResetFrequency,@StoredResetKey=LastKotResetKey
            FROM dbo.InvoiceSeriesSettings WITH(UPDLOCK,HOLDLOCK,ROWLOCK)
            WHERE OutletId=@OutletId AND IsActive=1;
            IF @NextNumber IS NULL THROW 51003, 'Active KOT series settings were not found for this outlet.', 1;
        END
        ELSE IF UPPER(@SeriesType)=N'INVOICE'
        BEGIN
            SELECT @Prefix=InvoicePrefix,@DateToken=InvoiceDateToken,@NextNumber=NextInvoiceNumber,@Padding=InvoicePadding,
                   @ResetFrequency=ResetFrequency,@StoredResetKey=LastInvoiceResetKey
            FROM dbo.InvoiceSeriesSettings WITH(UPDLOCK,HOLDLOCK,ROWLOCK)
            WHERE OutletId=@OutletId AND IsActive=1;
            IF @NextNumber IS NULL THROW 51004, 'Active invoice series settings were not found for this outlet.', 1;
        END
        ELSE THROW 51006, 'Unsupported series type.', 1;

        SET @CurrentResetKey=CASE @ResetFrequency WHEN N'Daily' THEN @Date112 WHEN N'Monthly' THEN LEFT(@Date112,6) WHEN N'Yearly' THEN CONVERT(nvarchar(4),YEAR(@Today)) ELSE NULL END;
        IF @CurrentResetKey IS NOT NULL AND @StoredResetKey IS NOT NULL AND @StoredResetKey<>@CurrentResetKey SET @NextNumber=1;
        SET @DatePart=CASE @DateToken WHEN N'yyyyMMdd' THEN @Date112 WHEN N'yyMMdd' THEN RIGHT(@Date112,6) WHEN N'yyyyMM' THEN LEFT(@Date112,6) WHEN N'yyMM' THEN SUBSTRING(@Date112,3,4) WHEN N'yyyy' THEN LEFT(@Date112,4) WHEN N'yy' THEN SUBSTRING(@Date112,3,2) WHEN N'MMdd' THEN RIGHT(@Date112,4) WHEN N'dd' THEN RIGHT(@Date112,2) ELSE N'' END;

        WHILE 1=1
        BEGIN
            SET @Digits=CONVERT(nvarchar(20),@NextNumber);
            IF LEN(@Digits)>@Padding THROW 51007, 'Document number exceeded the configured padding for this outlet.', 1;
            SET @GeneratedNumber=CONCAT(@Prefix,CASE WHEN @DatePart=N'' THEN N'' ELSE CONCAT(N'-',@DatePart) END,N'-',RIGHT(REPLICATE(N'0',@Padding)+@Digits,@Padding));
            IF LEN(@GeneratedNumber)>32 THROW 51008, 'Generated series number exceeds the maximum allowed length.', 1;
            IF UPPER(@SeriesType)<>N'INVOICE' OR NOT EXISTS(SELECT 1 FROM dbo.Invoices WITH(UPDLOCK,HOLDLOCK) WHERE OutletId=@OutletId AND InvoiceNumber=@GeneratedNumber) BREAK;
            SET @NextNumber=@NextNumber+1;
        END

        IF UPPER(@SeriesType)=N'KOT'
            UPDATE dbo.InvoiceSeriesSettings SET NextKotNumber=@NextNumber+1,LastKotResetKey=@CurrentResetKey,UpdatedAt=SYSUTCDATETIME() WHERE OutletId=@OutletId AND IsActive=1;
        ELSE
            UPDATE dbo.InvoiceSeriesSettings SET NextInvoiceNumber=@NextNumber+1,LastInvoiceResetKey=@CurrentResetKey,UpdatedAt=SYSUTCDATETIME() WHERE OutletId=@OutletId AND IsActive=1;

        COMMIT TRANSACTION;
        SELECT @GeneratedNumber GeneratedNumber;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT>0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END;",false);}
/// <summary>
/// Down is empty, so rolling back keeps this procedure definition in place.
/// </summary>
protected override void Down(MigrationBuilder migrationBuilder){}}
