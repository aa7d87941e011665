/*
 * Adds period-based resets to the per-outlet invoice and KOT number series in
 * dbo.InvoiceSeriesSettings, and installs three stored procedures that share that table. Up first
 * adds and backfills the two reset-key columns and widens both prefix columns. Only then does it
 * create the procedures, whose bodies read and write those columns. The settings reader inserts
 * default rows and previews the next numbers. The upsert saves a row and stamps both keys with the
 * current period. The generator issues a number, restarts it when the period changes and advances
 * the stored counter. Down puts earlier procedure bodies back and then drops the key columns.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace POS.Infrastructure.Migrations
{
    /// <summary>
    /// All three procedures format a number the same way. Date tokens in the prefix are replaced
    /// with parts of today's date in style 112 (yyyyMMdd), then a hyphen and the number,
    /// left-padded with zeros to the padding width, are appended. For example, prefix INV with
    /// padding 6 and number 42 gives INV-000042. The two settings procedures show number 1234567
    /// with padding 6 unpadded as INV-1234567, while the generator throws 51007 for it. The
    /// generator also throws 51008 when the whole result is longer than 32 characters, which a
    /// 24-character prefix with padding 18 can exceed.
    /// </summary>
    [DbContext(typeof(POS.Infrastructure.Data.PosDbContext))]
    [Migration("20260702191500_DateAwareOutletSeries")]
    public class DateAwareOutletSeries : Migration
    {
        /// <summary>
        /// SplitSeriesDateToken's Down restores this definition.
        /// </summary>
        internal const string GetInvoiceSeriesSettingsSql = """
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
        DECLARE @DailyKey nvarchar(12) = CONVERT(nvarchar(8), @Today, 112);
        DECLARE @MonthlyKey nvarchar(12) = CONVERT(nvarchar(6), @Today, 112);
        DECLARE @YearlyKey nvarchar(12) = CONVERT(nvarchar(4), YEAR(@Today));

        INSERT INTO dbo.InvoiceSeriesSettings (ClientTenantId, OutletId, InvoicePrefix, NextInvoiceNumber, InvoicePadding, KotPrefix, NextKotNumber, KotPadding, ResetFrequency, IsActive, LastInvoiceResetKey, LastKotResetKey)
        SELECT o.ClientTenantId, o.Id, 'INV', 1, 6, 'KOT', 1, 4, 'Never', 1, NULL, NULL
        FROM dbo.Outlets o
        WHERE (@ClientTenantId IS NULL OR o.ClientTenantId = @ClientTenantId)
          AND NOT EXISTS (SELECT 1 FROM dbo.InvoiceSeriesSettings s WITH (UPDLOCK, HOLDLOCK) WHERE s.OutletId = o.Id);

        SELECT
            s.Id,
            s.OutletId,
            o.Name AS OutletName,
            o.Code AS OutletCode,
            s.InvoicePrefix,
            CASE WHEN s.ResetFrequency = 'Daily' AND ISNULL(s.LastInvoiceResetKey, @DailyKey) <> @DailyKey THEN 1
                 WHEN s.ResetFrequency = 'Monthly' AND ISNULL(s.LastInvoiceResetKey, @MonthlyKey) <> @MonthlyKey THEN 1
                 WHEN s.ResetFrequency = 'Yearly' AND ISNULL(s.LastInvoiceResetKey, @YearlyKey) <> @YearlyKey THEN 1
                 ELSE s.NextInvoiceNumber END AS NextInvoiceNumber,
            s.InvoicePadding,
            s.KotPrefix,
            CASE WHEN s.ResetFrequency = 'Daily' AND ISNULL(s.LastKotResetKey, @DailyKey) <> @DailyKey THEN 1
                 WHEN s.ResetFrequency = 'Monthly' AND ISNULL(s.LastKotResetKey, @MonthlyKey) <> @MonthlyKey THEN 1
                 WHEN s.ResetFrequency = 'Yearly' AND ISNULL(s.LastKotResetKey, @YearlyKey) <> @YearlyKey THEN 1
                 ELSE s.NextKotNumber END AS NextKotNumber,
            s.KotPadding,
            s.ResetFrequency,
            s.IsActive,
            CONCAT(
                REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(s.InvoicePrefix,
                    '{YYYYMMDD}', CONVERT(nvarchar(8), @Today, 112)),
                    '{YYMMDD}', RIGHT(CONVERT(nvarchar(8), @Today, 112), 6)),
                    '{YYYYMM}', CONVERT(nvarchar(6), @Today, 112)),
                    '{YYMM}', RIGHT(CONVERT(nvarchar(6), @Today, 112), 4)),
                    '{YYYY}', CONVERT(nvarchar(4), YEAR(@Today))),
                    '{YY}', RIGHT(CONVERT(nvarchar(4), YEAR(@Today)), 2)),
                    '{MMDD}', SUBSTRING(CONVERT(nvarchar(8), @Today, 112), 5, 4)),
                    '{DD}', RIGHT(CONVERT(nvarchar(8), @Today, 112), 2)),
                '-',
                CASE WHEN LEN(CONVERT(NVARCHAR(20), CASE WHEN s.ResetFrequency = 'Daily' AND ISNULL(s.LastInvoiceResetKey, @DailyKey) <> @DailyKey THEN 1 WHEN s.ResetFrequency = 'Monthly' AND ISNULL(s.LastInvoiceResetKey, @MonthlyKey) <> @MonthlyKey THEN 1 WHEN s.ResetFrequency = 'Yearly' AND ISNULL(s.LastInvoiceResetKey, @YearlyKey) <> @YearlyKey THEN 1 ELSE s.NextInvoiceNumber END)) >= s.InvoicePadding
                     THEN CONVERT(NVARCHAR(20), CASE WHEN s.ResetFrequency = 'Daily' AND ISNULL(s.LastInvoiceResetKey, @DailyKey) <> @DailyKey THEN 1 WHEN s.ResetFrequency = 'Monthly' AND ISNULL(s.LastInvoiceResetKey, @MonthlyKey) <> @MonthlyKey THEN 1 WHEN s.ResetFrequency = 'Yearly' AND ISNULL(s.LastInvoiceResetKey, @YearlyKey) <> @YearlyKey THEN 1 ELSE s.NextInvoiceNumber END)
                     ELSE RIGHT(REPLICATE('0', s.InvoicePadding) + CONVERT(NVARCHAR(20), CASE WHEN s.ResetFrequency = 'Daily' AND ISNULL(s.LastInvoiceResetKey, @DailyKey) <> @DailyKey THEN 1 WHEN s.ResetFrequency = 'Monthly' AND ISNULL(s.LastInvoiceResetKey, @MonthlyKey) <> @MonthlyKey THEN 1 WHEN s.ResetFrequency = 'Yearly' AND ISNULL(s.LastInvoiceResetKey, @YearlyKey) <> @YearlyKey THEN 1 ELSE s.NextInvoiceNumber END), s.InvoicePadding)
                END) AS InvoicePreview,
            CONCAT(
                REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(s.KotPrefix,
                    '{YYYYMMDD}', CONVERT(nvarchar(8), @Today, 112)),
                    '{YYMMDD}', RIGHT(CONVERT(nvarchar(8), @Today, 112), 6)),
                    '{YYYYMM}', CONVERT(nvarchar(6), @Today, 112)),
                    '{YYMM}', RIGHT(CONVERT(nvarchar(6), @Today, 112), 4)),
                    '{YYYY}', CONVERT(nvarchar(4), YEAR(@Today))),
                    '{YY}', RIGHT(CONVERT(nvarchar(4), YEAR(@Today)), 2)),
                    '{MMDD}', SUBSTRING(CONVERT(nvarchar(8), @Today, 112), 5, 4)),
                    '{DD}', RIGHT(CONVERT(nvarchar(8), @Today, 112), 2)),
                '-',
                CASE WHEN LEN(CONVERT(NVARCHAR(20), CASE WHEN s.ResetFrequency = 'Daily' AND ISNULL(s.LastKotResetKey, @DailyKey) <> @DailyKey THEN 1 WHEN s.ResetFrequency = 'Monthly' AND ISNULL(s.LastKotResetKey, @MonthlyKey) <> @MonthlyKey THEN 1 WHEN s.ResetFrequency = 'Yearly' AND ISNULL(s.LastKotResetKey, @YearlyKey) <> @YearlyKey THEN 1 ELSE s.NextKotNumber END)) >= s.KotPadding
                     THEN CONVERT(NVARCHAR(20), CASE WHEN s.ResetFrequency = 'Daily' AND ISNULL(s.LastKotResetKey, @DailyKey) <> @DailyKey THEN 1 WHEN s.ResetFrequency = 'Monthly' AND ISNULL(s.LastKotResetKey, @MonthlyKey) <> @MonthlyKey THEN 1 WHEN s.ResetFrequency = 'Yearly' AND ISNULL(s.LastKotResetKey, @YearlyKey) <> @YearlyKey THEN 1 ELSE s.NextKotNumber END)
                     ELSE RIGHT(REPLICATE('0', s.KotPadding) + CONVERT(NVARCHAR(20), CASE WHEN s.ResetFrequency = 'Daily' AND ISNULL(s.LastKotResetKey, @DailyKey) <> @DailyKey THEN 1 WHEN s.ResetFrequency = 'Monthly' AND ISNULL(s.LastKotResetKey, @MonthlyKey) <> @MonthlyKey THEN 1 WHEN s.ResetFrequency = 'Yearly' AND ISNULL(s.LastKotResetKey, @YearlyKey) <> @YearlyKey THEN 1 ELSE s.NextKotNumber END), s.KotPadding)
                END) AS KotPreview
        FROM dbo.InvoiceSeriesSettings s
        INNER JOIN dbo.Outlets o ON o.Id = s.OutletId
        WHERE (@ClientTenantId IS NULL OR s.ClientTenantId = @ClientTenantId)
        ORDER BY o.Name;

        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END
""";

        /// <summary>
        /// SplitSeriesDateToken's Down restores this definition.
        /// </summary>
        internal const string UpsertInvoiceSeriesSettingsSql = """
CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_UpsertInvoiceSeriesSettings
    @Id int,
    @OutletId int,
    @InvoicePrefix NVARCHAR(24),
    @NextInvoiceNumber BIGINT,
    @InvoicePadding INT,
    @KotPrefix NVARCHAR(24),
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
        DECLARE @ResetKey nvarchar(12) = CASE @ResetFrequency
            WHEN 'Daily' THEN CONVERT(nvarchar(8), @Today, 112)
            WHEN 'Monthly' THEN CONVERT(nvarchar(6), @Today, 112)
            WHEN 'Yearly' THEN CONVERT(nvarchar(4), YEAR(@Today))
            ELSE NULL
        END;

        SET @InvoicePrefix = NULLIF(LTRIM(RTRIM(@InvoicePrefix)), '');
        SET @KotPrefix = NULLIF(LTRIM(RTRIM(@KotPrefix)), '');
        SET @InvoicePrefix = COALESCE(@InvoicePrefix, 'INV');
        SET @KotPrefix = COALESCE(@KotPrefix, 'KOT');
        SET @NextInvoiceNumber = CASE WHEN @NextInvoiceNumber < 1 THEN 1 ELSE @NextInvoiceNumber END;
        SET @NextKotNumber = CASE WHEN @NextKotNumber < 1 THEN 1 ELSE @NextKotNumber END;
        SET @InvoicePadding = CASE WHEN @InvoicePadding < 1 THEN 1 WHEN @InvoicePadding > 18 THEN 18 ELSE @InvoicePadding END;
        SET @KotPadding = CASE WHEN @KotPadding < 1 THEN 1 WHEN @KotPadding > 18 THEN 18 ELSE @KotPadding END;

        IF NOT EXISTS (SELECT 1 FROM dbo.Outlets WHERE Id = @OutletId AND (@ClientTenantId IS NULL OR ClientTenantId = @ClientTenantId))
            THROW 51011, 'Outlet was not found for this client.', 1;

        IF EXISTS (SELECT 1 FROM dbo.InvoiceSeriesSettings WITH (UPDLOCK, HOLDLOCK) WHERE OutletId = @OutletId AND Id <> ISNULL(NULLIF(@Id, 0), -1))
            SELECT @Id = Id FROM dbo.InvoiceSeriesSettings WHERE OutletId = @OutletId;

        IF @Id > 0 AND EXISTS (SELECT 1 FROM dbo.InvoiceSeriesSettings WHERE Id = @Id AND OutletId = @OutletId)
        BEGIN
            UPDATE dbo.InvoiceSeriesSettings
            SET OutletId = @OutletId,
                InvoicePrefix = @InvoicePrefix,
                NextInvoiceNumber = @NextInvoiceNumber,
                InvoicePadding = @InvoicePadding,
                KotPrefix = @KotPrefix,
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
                (ClientTenantId, OutletId, InvoicePrefix, NextInvoiceNumber, InvoicePadding, KotPrefix, NextKotNumber, KotPadding, ResetFrequency, IsActive, LastInvoiceResetKey, LastKotResetKey)
            VALUES
                (COALESCE(@ClientTenantId, (SELECT ClientTenantId FROM dbo.Outlets WHERE Id = @OutletId)), @OutletId, @InvoicePrefix, @NextInvoiceNumber, @InvoicePadding, @KotPrefix, @NextKotNumber, @KotPadding, @ResetFrequency, @IsActive, @ResetKey, @ResetKey);

            SET @Id = CONVERT(int, SCOPE_IDENTITY());
        END

        SELECT
            s.Id,
            s.OutletId,
            o.Name AS OutletName,
            o.Code AS OutletCode,
            s.InvoicePrefix,
            s.NextInvoiceNumber,
            s.InvoicePadding,
            s.KotPrefix,
            s.NextKotNumber,
            s.KotPadding,
            s.ResetFrequency,
            s.IsActive,
            CONCAT(
                REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(s.InvoicePrefix,
                    '{YYYYMMDD}', CONVERT(nvarchar(8), @Today, 112)),
                    '{YYMMDD}', RIGHT(CONVERT(nvarchar(8), @Today, 112), 6)),
                    '{YYYYMM}', CONVERT(nvarchar(6), @Today, 112)),
                    '{YYMM}', RIGHT(CONVERT(nvarchar(6), @Today, 112), 4)),
                    '{YYYY}', CONVERT(nvarchar(4), YEAR(@Today))),
                    '{YY}', RIGHT(CONVERT(nvarchar(4), YEAR(@Today)), 2)),
                    '{MMDD}', SUBSTRING(CONVERT(nvarchar(8), @Today, 112), 5, 4)),
                    '{DD}', RIGHT(CONVERT(nvarchar(8), @Today, 112), 2)),
                '-',
                CASE WHEN LEN(CONVERT(NVARCHAR(20), s.NextInvoiceNumber)) >= s.InvoicePadding
                     THEN CONVERT(NVARCHAR(20), s.NextInvoiceNumber)
                     ELSE RIGHT(REPLICATE('0', s.InvoicePadding) + CONVERT(NVARCHAR(20), s.NextInvoiceNumber), s.InvoicePadding)
                END) AS InvoicePreview,
            CONCAT(
                REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(s.KotPrefix,
                    '{YYYYMMDD}', CONVERT(nvarchar(8), @Today, 112)),
                    '{YYMMDD}', RIGHT(CONVERT(nvarchar(8), @Today, 112), 6)),
                    '{YYYYMM}', CONVERT(nvarchar(6), @Today, 112)),
                    '{YYMM}', RIGHT(CONVERT(nvarchar(6), @Today, 112), 4)),
                    '{YYYY}', CONVERT(nvarchar(4), YEAR(@Today))),
                    '{YY}', RIGHT(CONVERT(nvarchar(4), YEAR(@Today)), 2)),
                    '{MMDD}', SUBSTRING(CONVERT(nvarchar(8), @Today, 112), 5, 4)),
                    '{DD}', RIGHT(CONVERT(nvarchar(8), @Today, 112), 2)),
                '-',
                CASE WHEN LEN(CONVERT(NVARCHAR(20), s.NextKotNumber)) >= s.KotPadding
                     THEN CONVERT(NVARCHAR(20), s.NextKotNumber)
                     ELSE RIGHT(REPLICATE('0', s.KotPadding) + CONVERT(NVARCHAR(20), s.NextKotNumber), s.KotPadding)
                END) AS KotPreview
        FROM dbo.InvoiceSeriesSettings s
        INNER JOIN dbo.Outlets o ON o.Id = s.OutletId
        WHERE s.Id = @Id;

        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END
""";

        /// <summary>
        /// SplitSeriesDateToken's Down restores this definition.
        /// </summary>
        internal const string GetNextSeriesNumberSql = """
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
            @NextNumber BIGINT,
            @Padding INT,
            @Digits NVARCHAR(20),
            @GeneratedNumber NVARCHAR(40),
            @ResetFrequency NVARCHAR(20),
            @StoredResetKey NVARCHAR(12),
            @CurrentResetKey NVARCHAR(12),
            @Today date = CONVERT(date, SYSDATETIME());

        IF UPPER(@SeriesType) = N'KOT'
        BEGIN
            SELECT @Prefix = KotPrefix, @NextNumber = NextKotNumber, @Padding = KotPadding, @ResetFrequency = ResetFrequency, @StoredResetKey = LastKotResetKey
            FROM dbo.InvoiceSeriesSettings WITH (UPDLOCK, HOLDLOCK, ROWLOCK, INDEX(UX_InvoiceSeriesSettings_OutletId))
            WHERE OutletId = @OutletId AND IsActive = 1;

            IF @NextNumber IS NULL
                THROW 51003, 'Active KOT series settings were not found for this outlet.', 1;

            SET @CurrentResetKey = CASE @ResetFrequency WHEN 'Daily' THEN CONVERT(nvarchar(8), @Today, 112) WHEN 'Monthly' THEN CONVERT(nvarchar(6), @Today, 112) WHEN 'Yearly' THEN CONVERT(nvarchar(4), YEAR(@Today)) ELSE NULL END;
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
            SELECT @Prefix = InvoicePrefix, @NextNumber = NextInvoiceNumber, @Padding = InvoicePadding, @ResetFrequency = ResetFrequency, @StoredResetKey = LastInvoiceResetKey
            FROM dbo.InvoiceSeriesSettings WITH (UPDLOCK, HOLDLOCK, ROWLOCK, INDEX(UX_InvoiceSeriesSettings_OutletId))
            WHERE OutletId = @OutletId AND IsActive = 1;

            IF @NextNumber IS NULL
                THROW 51004, 'Active invoice series settings were not found for this outlet.', 1;

            SET @CurrentResetKey = CASE @ResetFrequency WHEN 'Daily' THEN CONVERT(nvarchar(8), @Today, 112) WHEN 'Monthly' THEN CONVERT(nvarchar(6), @Today, 112) WHEN 'Yearly' THEN CONVERT(nvarchar(4), YEAR(@Today)) ELSE NULL END;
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

        SET @Prefix = REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(@Prefix,
            '{YYYYMMDD}', CONVERT(nvarchar(8), @Today, 112)),
            '{YYMMDD}', RIGHT(CONVERT(nvarchar(8), @Today, 112), 6)),
            '{YYYYMM}', CONVERT(nvarchar(6), @Today, 112)),
            '{YYMM}', RIGHT(CONVERT(nvarchar(6), @Today, 112), 4)),
            '{YYYY}', CONVERT(nvarchar(4), YEAR(@Today))),
            '{YY}', RIGHT(CONVERT(nvarchar(4), YEAR(@Today)), 2)),
            '{MMDD}', SUBSTRING(CONVERT(nvarchar(8), @Today, 112), 5, 4)),
            '{DD}', RIGHT(CONVERT(nvarchar(8), @Today, 112), 2));

        SET @GeneratedNumber = CONCAT(@Prefix, '-', RIGHT(REPLICATE('0', @Padding) + @Digits, @Padding));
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
""";

        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The reset keys hold the period a counter last belonged to: yyyyMMdd for Daily,
            // yyyyMM for Monthly, yyyy for Yearly. NVARCHAR(12) fits the longest of these. The
            // COL_LENGTH guards let the script run again without failing.
            migrationBuilder.Sql("""
IF COL_LENGTH('dbo.InvoiceSeriesSettings', 'LastInvoiceResetKey') IS NULL
    ALTER TABLE dbo.InvoiceSeriesSettings ADD LastInvoiceResetKey NVARCHAR(12) NULL;

IF COL_LENGTH('dbo.InvoiceSeriesSettings', 'LastKotResetKey') IS NULL
    ALTER TABLE dbo.InvoiceSeriesSettings ADD LastKotResetKey NVARCHAR(12) NULL;
""");

            // Existing Daily, Monthly and Yearly series take the current period key, so their
            // stored next numbers carry on in the current period.
            migrationBuilder.Sql("""
DECLARE @BackfillToday date = CONVERT(date, SYSDATETIME());
DECLARE @BackfillDailyKey nvarchar(12) = CONVERT(nvarchar(8), @BackfillToday, 112);
DECLARE @BackfillMonthlyKey nvarchar(12) = CONVERT(nvarchar(6), @BackfillToday, 112);
DECLARE @BackfillYearlyKey nvarchar(12) = CONVERT(nvarchar(4), YEAR(@BackfillToday));

UPDATE dbo.InvoiceSeriesSettings
SET LastInvoiceResetKey = ISNULL(LastInvoiceResetKey, CASE ResetFrequency WHEN 'Daily' THEN @BackfillDailyKey WHEN 'Monthly' THEN @BackfillMonthlyKey WHEN 'Yearly' THEN @BackfillYearlyKey END),
    LastKotResetKey = ISNULL(LastKotResetKey, CASE ResetFrequency WHEN 'Daily' THEN @BackfillDailyKey WHEN 'Monthly' THEN @BackfillMonthlyKey WHEN 'Yearly' THEN @BackfillYearlyKey END)
WHERE ResetFrequency IN ('Daily', 'Monthly', 'Yearly')
  AND (LastInvoiceResetKey IS NULL OR LastKotResetKey IS NULL);
""");

            // A column that is bound by a default constraint cannot be altered, so the existing
            // default is found and dropped, the column is widened to 24 characters, and a named
            // default is put back. The prefix parameters of the procedures below are NVARCHAR(24)
            // to match.
            migrationBuilder.Sql("""
DECLARE @DefaultConstraintName sysname;
SELECT @DefaultConstraintName = dc.name
FROM sys.default_constraints dc
INNER JOIN sys.columns c ON c.object_id = dc.parent_object_id AND c.column_id = dc.parent_column_id
WHERE dc.parent_object_id = OBJECT_ID('dbo.InvoiceSeriesSettings') AND c.name = 'InvoicePrefix';
IF @DefaultConstraintName IS NOT NULL EXEC('ALTER TABLE dbo.InvoiceSeriesSettings DROP CONSTRAINT [' + @DefaultConstraintName + ']');
ALTER TABLE dbo.InvoiceSeriesSettings ALTER COLUMN InvoicePrefix NVARCHAR(24) NOT NULL;
ALTER TABLE dbo.InvoiceSeriesSettings ADD CONSTRAINT DF_InvoiceSeriesSettings_InvoicePrefix DEFAULT('INV') FOR InvoicePrefix;

SET @DefaultConstraintName = NULL;
SELECT @DefaultConstraintName = dc.name
FROM sys.default_constraints dc
INNER JOIN sys.columns c ON c.object_id = dc.parent_object_id AND c.column_id = dc.parent_column_id
WHERE dc.parent_object_id = OBJECT_ID('dbo.InvoiceSeriesSettings') AND c.name = 'KotPrefix';
IF @DefaultConstraintName IS NOT NULL EXEC('ALTER TABLE dbo.InvoiceSeriesSettings DROP CONSTRAINT [' + @DefaultConstraintName + ']');
ALTER TABLE dbo.InvoiceSeriesSettings ALTER COLUMN KotPrefix NVARCHAR(24) NOT NULL;
ALTER TABLE dbo.InvoiceSeriesSettings ADD CONSTRAINT DF_InvoiceSeriesSettings_KotPrefix DEFAULT('KOT') FOR KotPrefix;
""");

            // Returns the settings for every outlet of a tenant, or of all tenants when
            // @ClientTenantId is NULL. First it inserts default rows for outlets that have none:
            // INV with padding 6, KOT with padding 4, next number 1, reset Never. The UPDLOCK and
            // HOLDLOCK hint in NOT EXISTS stops two concurrent calls from both inserting a row for
            // the same outlet. The next numbers shown are the ones the generator would issue now:
            // 1 when the period key has changed, otherwise the stored value. The stored values
            // themselves are not changed here.
            migrationBuilder.Sql(GetInvoiceSeriesSettingsSql);

            // Inserts or updates the single settings row for an outlet. Inputs are normalized
            // first. Blank prefixes fall back to INV and KOT. Next numbers below 1 become 1.
            // Padding is clamped to 1..18, so 0 becomes 1 and 25 becomes 18. Saving always stamps
            // both reset keys with the current period key, or NULL for frequencies other than
            // Daily, Monthly and Yearly. That makes the saved next numbers take effect in the
            // current period instead of being reset on the next call.
            migrationBuilder.Sql(UpsertInvoiceSeriesSettingsSql);

            // Hands out one number per call. The settings row is read under UPDLOCK and HOLDLOCK
            // and written back in the same transaction, so concurrent callers for the same outlet
            // queue on that row and never receive the same value. A reset happens here when the
            // stored reset key differs from today's key, or is NULL while the frequency is Daily,
            // Monthly or Yearly. The number then restarts at 1 and the stored key becomes today's
            // key. Example: a Monthly series whose stored key is 202606, called on 2026-07-02,
            // issues 1, stores 2 as the next number and stores 202607 as the key. If the digits
            // are longer than the padding, the call throws instead of widening the number. The
            // result is selected only after COMMIT, so a caller never sees a number whose
            // increment was rolled back.
            migrationBuilder.Sql(GetNextSeriesNumberSql);
        }

        /// <summary>
        /// The procedures go back to their earlier forms, which keep no reset key, and the reset
        /// key columns are removed. The widened prefix columns and their defaults stay.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The procedures are restored before the columns are dropped. This way the table never
            // loses a column while the procedures installed at that moment still read and write
            // it. This call puts back the settings reader held by
            // BackfillInvoiceSeriesTenantScope.
            migrationBuilder.Sql(BackfillInvoiceSeriesTenantScope.GetInvoiceSeriesSettingsSql);
            // Each constant carries its own CREATE OR ALTER statement for one procedure name. The
            // class chosen here therefore decides which earlier body of the upsert gets installed.
            migrationBuilder.Sql(HardenInvoiceKotSeriesNumbers.UpsertInvoiceSeriesSettingsSql);
            // The generator comes back from ValidateSeriesPaddingLimits. NextInvoiceNumber and
            // NextKotNumber are not touched by Down, so the stored counters stay where Up's
            // procedures left them.
            migrationBuilder.Sql(ValidateSeriesPaddingLimits.GetNextSeriesNumberSql);
            // Each column is checked on its own by COL_LENGTH. Down still succeeds when either
            // column is already gone, and one missing column does not stop the other from being
            // dropped.
            migrationBuilder.Sql("""
IF COL_LENGTH('dbo.InvoiceSeriesSettings', 'LastInvoiceResetKey') IS NOT NULL
    ALTER TABLE dbo.InvoiceSeriesSettings DROP COLUMN LastInvoiceResetKey;

IF COL_LENGTH('dbo.InvoiceSeriesSettings', 'LastKotResetKey') IS NOT NULL
    ALTER TABLE dbo.InvoiceSeriesSettings DROP COLUMN LastKotResetKey;
""");
        }
    }
}
