/*
 * Moves the date placeholder that outlet invoice and KOT series kept inside their prefix text into
 * separate InvoiceDateToken and KotDateToken columns, and recreates the three stored procedures
 * that list, save and issue series numbers so they read those columns. Up adds the columns, moves
 * each recognised "{token}" out of the prefixes and into them, then redefines the procedures.
 * Every procedure builds a number the same way: prefix, then "-" and a date part cut from today's
 * yyyymmdd string when a token is set, then "-" and the zero-padded counter. Down restores the
 * older procedures, puts tokens back onto prefixes and drops the columns.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations
{
    /// <summary>
    /// Registered against PosDbContext, so EF Core applies it in order with the other migrations by
    /// the id in the Migration attribute. Up and Down are plain SQL; no model snapshot change is
    /// made here.
    /// </summary>
    [DbContext(typeof(PosDbContext))]
    [Migration("20260702200000_SplitSeriesDateToken")]
    public class SplitSeriesDateToken : Migration
    {
        /// <summary>
        /// Runs four separate Sql operations in a fixed order: column creation, data move, and then
        /// the procedure definitions. The procedures reference the new columns, so they must come
        /// after the columns exist.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // COL_LENGTH returns NULL when the column is absent, so a rerun skips the ADD instead
            // of failing. Adding a NOT NULL column with a DEFAULT fills every existing row with
            // '', which is the "no date part" value the later UPDATEs test for.
            migrationBuilder.Sql("""
IF COL_LENGTH('dbo.InvoiceSeriesSettings', 'InvoiceDateToken') IS NULL
    ALTER TABLE dbo.InvoiceSeriesSettings ADD InvoiceDateToken NVARCHAR(20) NOT NULL CONSTRAINT DF_InvoiceSeriesSettings_InvoiceDateToken DEFAULT('');

IF COL_LENGTH('dbo.InvoiceSeriesSettings', 'KotDateToken') IS NULL
    ALTER TABLE dbo.InvoiceSeriesSettings ADD KotDateToken NVARCHAR(20) NOT NULL CONSTRAINT DF_InvoiceSeriesSettings_KotDateToken DEFAULT('');
""");

            // Kept apart from the ADD statements because SQL Server compiles a whole batch before
            // it runs, and a batch that names a column not yet on an existing table is rejected.
            // Each statement handles one token. The inner REPLACE removes "-{token}" first so the
            // dash goes too, and the outer one catches a bare "{token}": 'INV-{yyyyMMdd}' becomes
            // 'INV' with token 'yyyyMMdd', and 'INV{yy}' becomes 'INV' with token 'yy'. Because
            // each statement skips rows whose token is already set, a prefix holding two
            // placeholders keeps the one that appears first in this list, and the other
            // placeholder stays in the prefix text.
            migrationBuilder.Sql("""
UPDATE dbo.InvoiceSeriesSettings SET InvoiceDateToken = 'yyyyMMdd', InvoicePrefix = REPLACE(REPLACE(InvoicePrefix, '-{yyyyMMdd}', ''), '{yyyyMMdd}', '') WHERE InvoicePrefix LIKE '%{yyyyMMdd}%' AND ISNULL(InvoiceDateToken, '') = '';
UPDATE dbo.InvoiceSeriesSettings SET InvoiceDateToken = 'yyMMdd', InvoicePrefix = REPLACE(REPLACE(InvoicePrefix, '-{yyMMdd}', ''), '{yyMMdd}', '') WHERE InvoicePrefix LIKE '%{yyMMdd}%' AND ISNULL(InvoiceDateToken, '') = '';
UPDATE dbo.InvoiceSeriesSettings SET InvoiceDateToken = 'yyyyMM', InvoicePrefix = REPLACE(REPLACE(InvoicePrefix, '-{yyyyMM}', ''), '{yyyyMM}', '') WHERE InvoicePrefix LIKE '%{yyyyMM}%' AND ISNULL(InvoiceDateToken, '') = '';
UPDATE dbo.InvoiceSeriesSettings SET InvoiceDateToken = 'yyMM', InvoicePrefix = REPLACE(REPLACE(InvoicePrefix, '-{yyMM}', ''), '{yyMM}', '') WHERE InvoicePrefix LIKE '%{yyMM}%' AND ISNULL(InvoiceDateToken, '') = '';
UPDATE dbo.InvoiceSeriesSettings SET InvoiceDateToken = 'yyyy', InvoicePrefix = REPLACE(REPLACE(InvoicePrefix, '-{yyyy}', ''), '{yyyy}', '') WHERE InvoicePrefix LIKE '%{yyyy}%' AND ISNULL(InvoiceDateToken, '') = '';
UPDATE dbo.InvoiceSeriesSettings SET InvoiceDateToken = 'yy', InvoicePrefix = REPLACE(REPLACE(InvoicePrefix, '-{yy}', ''), '{yy}', '') WHERE InvoicePrefix LIKE '%{yy}%' AND ISNULL(InvoiceDateToken, '') = '';
UPDATE dbo.InvoiceSeriesSettings SET InvoiceDateToken = 'MMdd', InvoicePrefix = REPLACE(REPLACE(InvoicePrefix, '-{MMdd}', ''), '{MMdd}', '') WHERE InvoicePrefix LIKE '%{MMdd}%' AND ISNULL(InvoiceDateToken, '') = '';
UPDATE dbo.InvoiceSeriesSettings SET InvoiceDateToken = 'dd', InvoicePrefix = REPLACE(REPLACE(InvoicePrefix, '-{dd}', ''), '{dd}', '') WHERE InvoicePrefix LIKE '%{dd}%' AND ISNULL(InvoiceDateToken, '') = '';

UPDATE dbo.InvoiceSeriesSettings SET KotDateToken = 'yyyyMMdd', KotPrefix = REPLACE(REPLACE(KotPrefix, '-{yyyyMMdd}', ''), '{yyyyMMdd}', '') WHERE KotPrefix LIKE '%{yyyyMMdd}%' AND ISNULL(KotDateToken, '') = '';
UPDATE dbo.InvoiceSeriesSettings SET KotDateToken = 'yyMMdd', KotPrefix = REPLACE(REPLACE(KotPrefix, '-{yyMMdd}', ''), '{yyMMdd}', '') WHERE KotPrefix LIKE '%{yyMMdd}%' AND ISNULL(KotDateToken, '') = '';
UPDATE dbo.InvoiceSeriesSettings SET KotDateToken = 'yyyyMM', KotPrefix = REPLACE(REPLACE(KotPrefix, '-{yyyyMM}', ''), '{yyyyMM}', '') WHERE KotPrefix LIKE '%{yyyyMM}%' AND ISNULL(KotDateToken, '') = '';
UPDATE dbo.InvoiceSeriesSettings SET KotDateToken = 'yyMM', KotPrefix = REPLACE(REPLACE(KotPrefix, '-{yyMM}', ''), '{yyMM}', '') WHERE KotPrefix LIKE '%{yyMM}%' AND ISNULL(KotDateToken, '') = '';
UPDATE dbo.InvoiceSeriesSettings SET KotDateToken = 'yyyy', KotPrefix = REPLACE(REPLACE(KotPrefix, '-{yyyy}', ''), '{yyyy}', '') WHERE KotPrefix LIKE '%{yyyy}%' AND ISNULL(KotDateToken, '') = '';
UPDATE dbo.InvoiceSeriesSettings SET KotDateToken = 'yy', KotPrefix = REPLACE(REPLACE(KotPrefix, '-{yy}', ''), '{yy}', '') WHERE KotPrefix LIKE '%{yy}%' AND ISNULL(KotDateToken, '') = '';
UPDATE dbo.InvoiceSeriesSettings SET KotDateToken = 'MMdd', KotPrefix = REPLACE(REPLACE(KotPrefix, '-{MMdd}', ''), '{MMdd}', '') WHERE KotPrefix LIKE '%{MMdd}%' AND ISNULL(KotDateToken, '') = '';
UPDATE dbo.InvoiceSeriesSettings SET KotDateToken = 'dd', KotPrefix = REPLACE(REPLACE(KotPrefix, '-{dd}', ''), '{dd}', '') WHERE KotPrefix LIKE '%{dd}%' AND ISNULL(KotDateToken, '') = '';
""");

            // Read-side listing for the owner admin screen. It first inserts default settings
            // ('INV'/6 digits, 'KOT'/4 digits, reset 'Never', no date token) for every outlet in
            // scope that has none. The UPDLOCK, HOLDLOCK hint keeps that range locked until
            // commit, so two concurrent calls cannot both insert for the same outlet. A NULL
            // @ClientTenantId covers all tenants. The returned rows do not advance any counter.
            // The "n" apply shows 1 instead of the stored next number when the Daily, Monthly or
            // Yearly period key differs from the stored one. A stored NULL key is replaced by the
            // current key through ISNULL, so it shows the stored number. Date parts come from
            // style 112 (yyyymmdd): for example 'yyMM' takes characters 3 to 6. The padding apply
            // leaves longer numbers whole: with padding 4, 7 shows as '0007' and 12345 stays
            // '12345'.
            migrationBuilder.Sql("""
CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_GetInvoiceSeriesSettings
    @ClientTenantId int = NULL
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;

        DECLARE @Today date = CONVERT(date, SYSDATETIME());
        DECLARE @Date112 nvarchar(8) = CONVERT(nvarchar(8), @Today, 112);
        DECLARE @DailyKey nvarchar(12) = @Date112;
        DECLARE @MonthlyKey nvarchar(12) = LEFT(@Date112, 6);
        DECLARE @YearlyKey nvarchar(12) = CONVERT(nvarchar(4), YEAR(@Today));

        INSERT INTO dbo.InvoiceSeriesSettings (ClientTenantId, OutletId, InvoicePrefix, InvoiceDateToken, NextInvoiceNumber, InvoicePadding, KotPrefix, KotDateToken, NextKotNumber, KotPadding, ResetFrequency, IsActive, LastInvoiceResetKey, LastKotResetKey)
        SELECT o.ClientTenantId, o.Id, 'INV', '', 1, 6, 'KOT', '', 1, 4, 'Never', 1, NULL, NULL
        FROM dbo.Outlets o
        WHERE (@ClientTenantId IS NULL OR o.ClientTenantId = @ClientTenantId)
          AND NOT EXISTS (SELECT 1 FROM dbo.InvoiceSeriesSettings s WITH (UPDLOCK, HOLDLOCK) WHERE s.OutletId = o.Id);

        SELECT
            s.Id,
            s.OutletId,
            o.Name AS OutletName,
            o.Code AS OutletCode,
            s.InvoicePrefix,
            s.InvoiceDateToken,
            n.InvoiceNextNumber AS NextInvoiceNumber,
            s.InvoicePadding,
            s.KotPrefix,
            s.KotDateToken,
            n.KotNextNumber AS NextKotNumber,
            s.KotPadding,
            s.ResetFrequency,
            s.IsActive,
            CONCAT(s.InvoicePrefix, CASE WHEN d.InvoiceDatePart = '' THEN '' ELSE CONCAT('-', d.InvoiceDatePart) END, '-', p.InvoiceNumberText) AS InvoicePreview,
            CONCAT(s.KotPrefix, CASE WHEN d.KotDatePart = '' THEN '' ELSE CONCAT('-', d.KotDatePart) END, '-', p.KotNumberText) AS KotPreview
        FROM dbo.InvoiceSeriesSettings s
        INNER JOIN dbo.Outlets o ON o.Id = s.OutletId
        CROSS APPLY (
            SELECT
                InvoiceNextNumber = CASE WHEN s.ResetFrequency = 'Daily' AND ISNULL(s.LastInvoiceResetKey, @DailyKey) <> @DailyKey THEN 1
                                         WHEN s.ResetFrequency = 'Monthly' AND ISNULL(s.LastInvoiceResetKey, @MonthlyKey) <> @MonthlyKey THEN 1
                                         WHEN s.ResetFrequency = 'Yearly' AND ISNULL(s.LastInvoiceResetKey, @YearlyKey) <> @YearlyKey THEN 1
                                         ELSE s.NextInvoiceNumber END,
                KotNextNumber = CASE WHEN s.ResetFrequency = 'Daily' AND ISNULL(s.LastKotResetKey, @DailyKey) <> @DailyKey THEN 1
                                     WHEN s.ResetFrequency = 'Monthly' AND ISNULL(s.LastKotResetKey, @MonthlyKey) <> @MonthlyKey THEN 1
                                     WHEN s.ResetFrequency = 'Yearly' AND ISNULL(s.LastKotResetKey, @YearlyKey) <> @YearlyKey THEN 1
                                     ELSE s.NextKotNumber END
        ) n
        CROSS APPLY (
            SELECT
                InvoiceDatePart = CASE s.InvoiceDateToken WHEN 'yyyyMMdd' THEN @Date112 WHEN 'yyMMdd' THEN RIGHT(@Date112, 6) WHEN 'yyyyMM' THEN LEFT(@Date112, 6) WHEN 'yyMM' THEN SUBSTRING(@Date112, 3, 4) WHEN 'yyyy' THEN LEFT(@Date112, 4) WHEN 'yy' THEN SUBSTRING(@Date112, 3, 2) WHEN 'MMdd' THEN RIGHT(@Date112, 4) WHEN 'dd' THEN RIGHT(@Date112, 2) ELSE '' END,
                KotDatePart = CASE s.KotDateToken WHEN 'yyyyMMdd' THEN @Date112 WHEN 'yyMMdd' THEN RIGHT(@Date112, 6) WHEN 'yyyyMM' THEN LEFT(@Date112, 6) WHEN 'yyMM' THEN SUBSTRING(@Date112, 3, 4) WHEN 'yyyy' THEN LEFT(@Date112, 4) WHEN 'yy' THEN SUBSTRING(@Date112, 3, 2) WHEN 'MMdd' THEN RIGHT(@Date112, 4) WHEN 'dd' THEN RIGHT(@Date112, 2) ELSE '' END
        ) d
        CROSS APPLY (
            SELECT
                InvoiceNumberText = CASE WHEN LEN(CONVERT(NVARCHAR(20), n.InvoiceNextNumber)) >= s.InvoicePadding THEN CONVERT(NVARCHAR(20), n.InvoiceNextNumber) ELSE RIGHT(REPLICATE('0', s.InvoicePadding) + CONVERT(NVARCHAR(20), n.InvoiceNextNumber), s.InvoicePadding) END,
                KotNumberText = CASE WHEN LEN(CONVERT(NVARCHAR(20), n.KotNextNumber)) >= s.KotPadding THEN CONVERT(NVARCHAR(20), n.KotNextNumber) ELSE RIGHT(REPLICATE('0', s.KotPadding) + CONVERT(NVARCHAR(20), n.KotNextNumber), s.KotPadding) END
        ) p
        WHERE (@ClientTenantId IS NULL OR s.ClientTenantId = @ClientTenantId)
        ORDER BY o.Name;

        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END
""");

            // Saves one outlet's settings and returns the saved row with previews. Inputs are
            // normalised first. Blank prefixes fall back to 'INV'/'KOT'. Next numbers below 1
            // become 1, and padding is clamped to 1..18 (0 becomes 1, 25 becomes 18). A date token
            // outside the accepted list becomes '', so no date part is shown. The outlet must
            // belong to the tenant when one is given, otherwise the call throws. If any row
            // already exists for the outlet under a different id, @Id is switched to that row:
            // NULLIF/ISNULL turn an @Id of 0 or NULL into -1, so any existing row matches. This
            // keeps one settings row per outlet. Both reset keys are set to the current period's
            // key, so the entered next numbers are used as saved until the period changes. For a
            // frequency other than Daily/Monthly/Yearly the key is NULL. An insert takes its new
            // id from SCOPE_IDENTITY. The result shows the stored next numbers, with no reset
            // adjustment.
            migrationBuilder.Sql("""
CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_UpsertInvoiceSeriesSettings
    @Id int,
    @OutletId int,
    @InvoicePrefix NVARCHAR(24),
    @InvoiceDateToken NVARCHAR(20) = '',
    @NextInvoiceNumber BIGINT,
    @InvoicePadding INT,
    @KotPrefix NVARCHAR(24),
    @KotDateToken NVARCHAR(20) = '',
    @NextKotNumber BIGINT,
    @KotPadding INT,
    @ResetFrequency NVARCHAR(20),
    @IsActive BIT,
    @ClientTenantId int = NULL
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;

        DECLARE @Today date = CONVERT(date, SYSDATETIME());
        DECLARE @Date112 nvarchar(8) = CONVERT(nvarchar(8), @Today, 112);
        DECLARE @ResetKey nvarchar(12) = CASE @ResetFrequency
            WHEN 'Daily' THEN @Date112
            WHEN 'Monthly' THEN LEFT(@Date112, 6)
            WHEN 'Yearly' THEN CONVERT(nvarchar(4), YEAR(@Today))
            ELSE NULL
        END;

        SET @InvoicePrefix = COALESCE(NULLIF(LTRIM(RTRIM(@InvoicePrefix)), ''), 'INV');
        SET @KotPrefix = COALESCE(NULLIF(LTRIM(RTRIM(@KotPrefix)), ''), 'KOT');
        SET @InvoiceDateToken = COALESCE(NULLIF(LTRIM(RTRIM(@InvoiceDateToken)), ''), '');
        SET @KotDateToken = COALESCE(NULLIF(LTRIM(RTRIM(@KotDateToken)), ''), '');
        SET @NextInvoiceNumber = CASE WHEN @NextInvoiceNumber < 1 THEN 1 ELSE @NextInvoiceNumber END;
        SET @NextKotNumber = CASE WHEN @NextKotNumber < 1 THEN 1 ELSE @NextKotNumber END;
        SET @InvoicePadding = CASE WHEN @InvoicePadding < 1 THEN 1 WHEN @InvoicePadding > 18 THEN 18 ELSE @InvoicePadding END;
        SET @KotPadding = CASE WHEN @KotPadding < 1 THEN 1 WHEN @KotPadding > 18 THEN 18 ELSE @KotPadding END;

        IF @InvoiceDateToken NOT IN ('', 'yyyyMMdd', 'yyMMdd', 'yyyyMM', 'yyMM', 'yyyy', 'yy', 'MMdd', 'dd')
            SET @InvoiceDateToken = '';
        IF @KotDateToken NOT IN ('', 'yyyyMMdd', 'yyMMdd', 'yyyyMM', 'yyMM', 'yyyy', 'yy', 'MMdd', 'dd')
            SET @KotDateToken = '';

        IF NOT EXISTS (SELECT 1 FROM dbo.Outlets WHERE Id = @OutletId AND (@ClientTenantId IS NULL OR ClientTenantId = @ClientTenantId))
            THROW 51011, 'Outlet was not found for this client.', 1;

        IF EXISTS (SELECT 1 FROM dbo.InvoiceSeriesSettings WITH (UPDLOCK, HOLDLOCK) WHERE OutletId = @OutletId AND Id <> ISNULL(NULLIF(@Id, 0), -1))
            SELECT @Id = Id FROM dbo.InvoiceSeriesSettings WHERE OutletId = @OutletId;

        IF @Id > 0 AND EXISTS (SELECT 1 FROM dbo.InvoiceSeriesSettings WHERE Id = @Id AND OutletId = @OutletId)
        BEGIN
            UPDATE dbo.InvoiceSeriesSettings
            SET OutletId = @OutletId,
                InvoicePrefix = @InvoicePrefix,
                InvoiceDateToken = @InvoiceDateToken,
                NextInvoiceNumber = @NextInvoiceNumber,
                InvoicePadding = @InvoicePadding,
                KotPrefix = @KotPrefix,
                KotDateToken = @KotDateToken,
                NextKotNumber = @NextKotNumber,
                KotPadding = @KotPadding,
                ResetFrequency = @ResetFrequency,
                IsActive = @IsActive,
                ClientTenantId = COALESCE(@ClientTenantId, (SELECT ClientTenantId FROM dbo.Outlets WHERE Id = @OutletId)),
                LastInvoiceResetKey = @ResetKey,
                LastKotResetKey = @ResetKey,
                UpdatedAt = SYSUTCDATETIME()
            WHERE Id = @Id;
        END
        ELSE
        BEGIN
            INSERT INTO dbo.InvoiceSeriesSettings
                (ClientTenantId, OutletId, InvoicePrefix, InvoiceDateToken, NextInvoiceNumber, InvoicePadding, KotPrefix, KotDateToken, NextKotNumber, KotPadding, ResetFrequency, IsActive, LastInvoiceResetKey, LastKotResetKey)
            VALUES
                (COALESCE(@ClientTenantId, (SELECT ClientTenantId FROM dbo.Outlets WHERE Id = @OutletId)), @OutletId, @InvoicePrefix, @InvoiceDateToken, @NextInvoiceNumber, @InvoicePadding, @KotPrefix, @KotDateToken, @NextKotNumber, @KotPadding, @ResetFrequency, @IsActive, @ResetKey, @ResetKey);

            SET @Id = CONVERT(int, SCOPE_IDENTITY());
        END

        SELECT
            s.Id,
            s.OutletId,
            o.Name AS OutletName,
            o.Code AS OutletCode,
            s.InvoicePrefix,
            s.InvoiceDateToken,
            s.NextInvoiceNumber,
            s.InvoicePadding,
            s.KotPrefix,
            s.KotDateToken,
            s.NextKotNumber,
            s.KotPadding,
            s.ResetFrequency,
            s.IsActive,
            CONCAT(s.InvoicePrefix, CASE WHEN d.InvoiceDatePart = '' THEN '' ELSE CONCAT('-', d.InvoiceDatePart) END, '-', p.InvoiceNumberText) AS InvoicePreview,
            CONCAT(s.KotPrefix, CASE WHEN d.KotDatePart = '' THEN '' ELSE CONCAT('-', d.KotDatePart) END, '-', p.KotNumberText) AS KotPreview
        FROM dbo.InvoiceSeriesSettings s
        INNER JOIN dbo.Outlets o ON o.Id = s.OutletId
        CROSS APPLY (
            SELECT
                InvoiceDatePart = CASE s.InvoiceDateToken WHEN 'yyyyMMdd' THEN @Date112 WHEN 'yyMMdd' THEN RIGHT(@Date112, 6) WHEN 'yyyyMM' THEN LEFT(@Date112, 6) WHEN 'yyMM' THEN SUBSTRING(@Date112, 3, 4) WHEN 'yyyy' THEN LEFT(@Date112, 4) WHEN 'yy' THEN SUBSTRING(@Date112, 3, 2) WHEN 'MMdd' THEN RIGHT(@Date112, 4) WHEN 'dd' THEN RIGHT(@Date112, 2) ELSE '' END,
                KotDatePart = CASE s.KotDateToken WHEN 'yyyyMMdd' THEN @Date112 WHEN 'yyMMdd' THEN RIGHT(@Date112, 6) WHEN 'yyyyMM' THEN LEFT(@Date112, 6) WHEN 'yyMM' THEN SUBSTRING(@Date112, 3, 4) WHEN 'yyyy' THEN LEFT(@Date112, 4) WHEN 'yy' THEN SUBSTRING(@Date112, 3, 2) WHEN 'MMdd' THEN RIGHT(@Date112, 4) WHEN 'dd' THEN RIGHT(@Date112, 2) ELSE '' END
        ) d
        CROSS APPLY (
            SELECT
                InvoiceNumberText = CASE WHEN LEN(CONVERT(NVARCHAR(20), s.NextInvoiceNumber)) >= s.InvoicePadding THEN CONVERT(NVARCHAR(20), s.NextInvoiceNumber) ELSE RIGHT(REPLICATE('0', s.InvoicePadding) + CONVERT(NVARCHAR(20), s.NextInvoiceNumber), s.InvoicePadding) END,
                KotNumberText = CASE WHEN LEN(CONVERT(NVARCHAR(20), s.NextKotNumber)) >= s.KotPadding THEN CONVERT(NVARCHAR(20), s.NextKotNumber) ELSE RIGHT(REPLICATE('0', s.KotPadding) + CONVERT(NVARCHAR(20), s.NextKotNumber), s.KotPadding) END
        ) p
        WHERE s.Id = @Id;

        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END
""");

            // Issues the next number for one outlet and series ('KOT' or 'INVOICE', compared
            // case-insensitively through UPPER) and advances the counter in the same transaction.
            // The row is read with UPDLOCK, HOLDLOCK, ROWLOCK through the outlet index. Concurrent
            // callers for the same outlet therefore queue, and each one gets a distinct number. A
            // period reset happens when the stored key is NULL or differs from the current
            // Daily/Monthly/Yearly key. In that case the number restarts at 1, and the new key is
            // written back with the next number. Unlike the preview, a number longer than the
            // padding is refused, so RIGHT never truncates digits: padding 4 with number 42 gives
            // '0042', and 10000 throws. The final length check throws after the counter UPDATE.
            // The CATCH block then rolls back, so the counter does not advance. The result is
            // selected only after COMMIT.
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

        IF NOT EXISTS (SELECT 1 FROM dbo.Outlets WHERE Id = @OutletId AND (@ClientTenantId IS NULL OR ClientTenantId = @ClientTenantId))
            THROW 51002, 'Outlet was not found for this client.', 1;

        IF NOT EXISTS (
            SELECT 1
            FROM dbo.InvoiceSeriesSettings WITH (UPDLOCK, HOLDLOCK, INDEX(UX_InvoiceSeriesSettings_OutletId))
            WHERE OutletId = @OutletId AND IsActive = 1)
            THROW 51005, 'Active invoice and KOT series settings were not found for this outlet.', 1;

        DECLARE
            @Prefix NVARCHAR(24),
            @DateToken NVARCHAR(20),
            @DatePart NVARCHAR(12),
            @NextNumber BIGINT,
            @Padding INT,
            @Digits NVARCHAR(20),
            @GeneratedNumber NVARCHAR(40),
            @ResetFrequency NVARCHAR(20),
            @StoredResetKey NVARCHAR(12),
            @CurrentResetKey NVARCHAR(12),
            @Today date = CONVERT(date, SYSDATETIME()),
            @Date112 nvarchar(8) = CONVERT(nvarchar(8), SYSDATETIME(), 112);

        IF UPPER(@SeriesType) = N'KOT'
        BEGIN
            SELECT @Prefix = KotPrefix, @DateToken = KotDateToken, @NextNumber = NextKotNumber, @Padding = KotPadding, @ResetFrequency = ResetFrequency, @StoredResetKey = LastKotResetKey
            FROM dbo.InvoiceSeriesSettings WITH (UPDLOCK, HOLDLOCK, ROWLOCK, INDEX(UX_InvoiceSeriesSettings_OutletId))
            WHERE OutletId = @OutletId AND IsActive = 1;

            IF @NextNumber IS NULL
                THROW 51003, 'Active KOT series settings were not found for this outlet.', 1;

            SET @CurrentResetKey = CASE @ResetFrequency WHEN 'Daily' THEN @Date112 WHEN 'Monthly' THEN LEFT(@Date112, 6) WHEN 'Yearly' THEN CONVERT(nvarchar(4), YEAR(@Today)) ELSE NULL END;
            IF @CurrentResetKey IS NOT NULL AND (@StoredResetKey IS NULL OR @StoredResetKey <> @CurrentResetKey)
                SET @NextNumber = 1;

            SET @Digits = CONVERT(NVARCHAR(20), @NextNumber);
            IF LEN(@Digits) > @Padding
                THROW 51007, 'KOT number exceeded the configured padding for this outlet.', 1;

            UPDATE dbo.InvoiceSeriesSettings
            SET NextKotNumber = @NextNumber + 1,
                LastKotResetKey = @CurrentResetKey,
                UpdatedAt = SYSUTCDATETIME()
            WHERE OutletId = @OutletId AND IsActive = 1;
        END
        ELSE IF UPPER(@SeriesType) = N'INVOICE'
        BEGIN
            SELECT @Prefix = InvoicePrefix, @DateToken = InvoiceDateToken, @NextNumber = NextInvoiceNumber, @Padding = InvoicePadding, @ResetFrequency = ResetFrequency, @StoredResetKey = LastInvoiceResetKey
            FROM dbo.InvoiceSeriesSettings WITH (UPDLOCK, HOLDLOCK, ROWLOCK, INDEX(UX_InvoiceSeriesSettings_OutletId))
            WHERE OutletId = @OutletId AND IsActive = 1;

            IF @NextNumber IS NULL
                THROW 51004, 'Active invoice series settings were not found for this outlet.', 1;

            SET @CurrentResetKey = CASE @ResetFrequency WHEN 'Daily' THEN @Date112 WHEN 'Monthly' THEN LEFT(@Date112, 6) WHEN 'Yearly' THEN CONVERT(nvarchar(4), YEAR(@Today)) ELSE NULL END;
            IF @CurrentResetKey IS NOT NULL AND (@StoredResetKey IS NULL OR @StoredResetKey <> @CurrentResetKey)
                SET @NextNumber = 1;

            SET @Digits = CONVERT(NVARCHAR(20), @NextNumber);
            IF LEN(@Digits) > @Padding
                THROW 51007, 'Invoice number exceeded the configured padding for this outlet.', 1;

            UPDATE dbo.InvoiceSeriesSettings
            SET NextInvoiceNumber = @NextNumber + 1,
                LastInvoiceResetKey = @CurrentResetKey,
                UpdatedAt = SYSUTCDATETIME()
            WHERE OutletId = @OutletId AND IsActive = 1;
        END
        ELSE
        BEGIN
            THROW 51006, 'Unsupported series type.', 1;
        END

        SET @DatePart = CASE @DateToken WHEN 'yyyyMMdd' THEN @Date112 WHEN 'yyMMdd' THEN RIGHT(@Date112, 6) WHEN 'yyyyMM' THEN LEFT(@Date112, 6) WHEN 'yyMM' THEN SUBSTRING(@Date112, 3, 4) WHEN 'yyyy' THEN LEFT(@Date112, 4) WHEN 'yy' THEN SUBSTRING(@Date112, 3, 2) WHEN 'MMdd' THEN RIGHT(@Date112, 4) WHEN 'dd' THEN RIGHT(@Date112, 2) ELSE '' END;
        SET @GeneratedNumber = CONCAT(@Prefix, CASE WHEN @DatePart = '' THEN '' ELSE CONCAT('-', @DatePart) END, '-', RIGHT(REPLICATE('0', @Padding) + @Digits, @Padding));
        IF LEN(@GeneratedNumber) > 32
            THROW 51008, 'Generated series number exceeds the maximum allowed length.', 1;

        COMMIT TRANSACTION;

        SELECT @GeneratedNumber AS GeneratedNumber;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END
""");
        }

        /// <summary>
        /// Reverses Up in the opposite dependency order. Procedures that no longer reference the
        /// token columns go in first, then the data is folded back, and the columns are dropped
        /// last.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The procedures go back to the forms that read the date token from the prefix, and
            // each stored token goes back onto its prefix as "-{token}". Default constraints are
            // found through the catalog by column and dropped by their actual name, because a
            // column with a default cannot be dropped first.
            migrationBuilder.Sql(DateAwareOutletSeries.GetInvoiceSeriesSettingsSql);
            // Restores the upsert procedure from the SQL text held in DateAwareOutletSeries.
            migrationBuilder.Sql(DateAwareOutletSeries.UpsertInvoiceSeriesSettingsSql);
            // Restores the number-issuing procedure from DateAwareOutletSeries, so no live
            // procedure still references the columns dropped below.
            migrationBuilder.Sql(DateAwareOutletSeries.GetNextSeriesNumberSql);
            // Must run before the columns are dropped, since it reads them. The token is always
            // appended at the end with a dash: 'INV' with token 'yyMM' becomes 'INV-{yyMM}'. A
            // placeholder that sat mid-prefix or without a dash before Up therefore returns in
            // that end position. Rows with an empty token keep their prefix unchanged.
            migrationBuilder.Sql("""
UPDATE dbo.InvoiceSeriesSettings SET InvoicePrefix = CONCAT(InvoicePrefix, '-{', InvoiceDateToken, '}') WHERE InvoiceDateToken <> '';
UPDATE dbo.InvoiceSeriesSettings SET KotPrefix = CONCAT(KotPrefix, '-{', KotDateToken, '}') WHERE KotDateToken <> '';
""");
            // The COL_LENGTH guards make a repeated Down a no-op. The default's name goes into a
            // string run by EXEC because ALTER TABLE ... DROP CONSTRAINT does not accept a
            // variable. The brackets quote the name as an identifier.
            migrationBuilder.Sql("""
IF COL_LENGTH('dbo.InvoiceSeriesSettings', 'InvoiceDateToken') IS NOT NULL
BEGIN
    DECLARE @InvoiceDateTokenDefault sysname;
    SELECT @InvoiceDateTokenDefault = dc.name
    FROM sys.default_constraints dc
    INNER JOIN sys.columns c ON c.default_object_id = dc.object_id
    WHERE dc.parent_object_id = OBJECT_ID('dbo.InvoiceSeriesSettings') AND c.name = 'InvoiceDateToken';
    IF @InvoiceDateTokenDefault IS NOT NULL EXEC('ALTER TABLE dbo.InvoiceSeriesSettings DROP CONSTRAINT [' + @InvoiceDateTokenDefault + ']');
    ALTER TABLE dbo.InvoiceSeriesSettings DROP COLUMN InvoiceDateToken;
END

IF COL_LENGTH('dbo.InvoiceSeriesSettings', 'KotDateToken') IS NOT NULL
BEGIN
    DECLARE @KotDateTokenDefault sysname;
    SELECT @KotDateTokenDefault = dc.name
    FROM sys.default_constraints dc
    INNER JOIN sys.columns c ON c.default_object_id = dc.object_id
    WHERE dc.parent_object_id = OBJECT_ID('dbo.InvoiceSeriesSettings') AND c.name = 'KotDateToken';
    IF @KotDateTokenDefault IS NOT NULL EXEC('ALTER TABLE dbo.InvoiceSeriesSettings DROP CONSTRAINT [' + @KotDateTokenDefault + ']');
    ALTER TABLE dbo.InvoiceSeriesSettings DROP COLUMN KotDateToken;
END
""");
        }
    }
}
