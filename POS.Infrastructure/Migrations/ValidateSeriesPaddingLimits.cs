/*
 * Replaces the stored procedure that issues the next KOT or invoice number for an outlet, adding a
 * width check before the counter advances. Callers pass an outlet, a series type matched
 * case-insensitively, and an optional tenant; a null tenant skips the tenant match on the outlet.
 * Inside its own transaction, the procedure locks the outlet's active settings row with UPDLOCK
 * and HOLDLOCK, so concurrent callers for one outlet get distinct numbers. Every THROW (51002
 * missing outlet, 51003 to 51005 missing settings, 51006 unknown type) rolls back before being
 * rethrown.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations
{
    /// <summary>
    /// Makes number generation fail with 51007 instead of growing past the configured width. This
    /// keeps every issued number exactly prefix, dash and padding digits long.
    /// </summary>
    [DbContext(typeof(PosDbContext))]
    [Migration("20260627143000_ValidateSeriesPaddingLimits")]
    public class ValidateSeriesPaddingLimits : Migration
    {
        /// <summary>
        /// DateAwareOutletSeries's Down restores this definition.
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
                            @Prefix NVARCHAR(12),
                            @NextNumber BIGINT,
                            @Padding INT,
                            @Digits NVARCHAR(20),
                            @GeneratedNumber NVARCHAR(40);

                        IF UPPER(@SeriesType) = N'KOT'
                        BEGIN
                            SELECT @Prefix = KotPrefix, @NextNumber = NextKotNumber, @Padding = KotPadding
                            FROM dbo.InvoiceSeriesSettings WITH (UPDLOCK, HOLDLOCK, ROWLOCK, INDEX(UX_InvoiceSeriesSettings_OutletId))
                            WHERE OutletId = @OutletId AND IsActive = 1;

                            IF @NextNumber IS NULL
                                THROW 51003, 'Active KOT series settings were not found for this outlet.', 1;

                            SET @Digits = CONVERT(NVARCHAR(20), @NextNumber);
                            IF LEN(@Digits) > @Padding
                                THROW 51007, 'KOT number exceeded the configured padding for this outlet.', 1;

                            UPDATE dbo.InvoiceSeriesSettings
                            SET NextKotNumber = NextKotNumber + 1,
                                UpdatedAt = SYSUTCDATETIME()
                            WHERE OutletId = @OutletId AND IsActive = 1;
                        END
                        ELSE IF UPPER(@SeriesType) = N'INVOICE'
                        BEGIN
                            SELECT @Prefix = InvoicePrefix, @NextNumber = NextInvoiceNumber, @Padding = InvoicePadding
                            FROM dbo.InvoiceSeriesSettings WITH (UPDLOCK, HOLDLOCK, ROWLOCK, INDEX(UX_InvoiceSeriesSettings_OutletId))
                            WHERE OutletId = @OutletId AND IsActive = 1;

                            IF @NextNumber IS NULL
                                THROW 51004, 'Active invoice series settings were not found for this outlet.', 1;

                            SET @Digits = CONVERT(NVARCHAR(20), @NextNumber);
                            IF LEN(@Digits) > @Padding
                                THROW 51007, 'Invoice number exceeded the configured padding for this outlet.', 1;

                            UPDATE dbo.InvoiceSeriesSettings
                            SET NextInvoiceNumber = NextInvoiceNumber + 1,
                                UpdatedAt = SYSUTCDATETIME()
                            WHERE OutletId = @OutletId AND IsActive = 1;
                        END
                        ELSE
                        BEGIN
                            THROW 51006, 'Unsupported series type.', 1;
                        END

                        SET @GeneratedNumber = CONCAT(@Prefix, '-', RIGHT(REPLICATE('0', @Padding) + @Digits, @Padding));

                        COMMIT TRANSACTION;

                        SELECT @GeneratedNumber AS GeneratedNumber;
                    END TRY
                    BEGIN CATCH
                        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
                        THROW;
                    END CATCH
                END;
                """;

        /// <summary>
        /// The width check sits before the UPDATE, so a rejected request does not consume a number.
        /// The counter stays stuck at the first number that is too wide until the padding is raised
        /// or the counter is changed. For example, with KotPadding 4, 9999 is issued as KOT-9999,
        /// and 10000 then throws on every call.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // With the overflow case already rejected, the final RIGHT(REPLICATE(...)) never
            // truncates digits. For example, padding 6 and next number 42 gives 000042. Both
            // series raise the same 51007 code, and only the message tells them apart.
            migrationBuilder.Sql(GetNextSeriesNumberSql);
        }

        /// <summary>
        /// Goes back to the version without the width limit, where numbers wider than the padding
        /// are returned unpadded rather than rejected. The active-series and unsupported-type
        /// checks stay in place.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // In this version, the counter is read and advanced before any formatting, and zero
            // padding is applied only when the digits are shorter than the padding. With padding
            // 4, the number 42 returns prefix-0042, while 10000 returns prefix-10000 and still
            // moves the counter to 10001. Every call that passes the outlet, settings and type
            // checks therefore issues a number, whatever its length.
            migrationBuilder.Sql(
                """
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
                            @Prefix NVARCHAR(12),
                            @NextNumber BIGINT,
                            @Padding INT,
                            @Digits NVARCHAR(20),
                            @GeneratedNumber NVARCHAR(40);

                        IF UPPER(@SeriesType) = N'KOT'
                        BEGIN
                            SELECT @Prefix = KotPrefix, @NextNumber = NextKotNumber, @Padding = KotPadding
                            FROM dbo.InvoiceSeriesSettings WITH (UPDLOCK, HOLDLOCK, ROWLOCK, INDEX(UX_InvoiceSeriesSettings_OutletId))
                            WHERE OutletId = @OutletId AND IsActive = 1;

                            IF @NextNumber IS NULL
                                THROW 51003, 'Active KOT series settings were not found for this outlet.', 1;

                            UPDATE dbo.InvoiceSeriesSettings
                            SET NextKotNumber = NextKotNumber + 1, UpdatedAt = SYSUTCDATETIME()
                            WHERE OutletId = @OutletId AND IsActive = 1;
                        END
                        ELSE IF UPPER(@SeriesType) = N'INVOICE'
                        BEGIN
                            SELECT @Prefix = InvoicePrefix, @NextNumber = NextInvoiceNumber, @Padding = InvoicePadding
                            FROM dbo.InvoiceSeriesSettings WITH (UPDLOCK, HOLDLOCK, ROWLOCK, INDEX(UX_InvoiceSeriesSettings_OutletId))
                            WHERE OutletId = @OutletId AND IsActive = 1;

                            IF @NextNumber IS NULL
                                THROW 51004, 'Active invoice series settings were not found for this outlet.', 1;

                            UPDATE dbo.InvoiceSeriesSettings
                            SET NextInvoiceNumber = NextInvoiceNumber + 1, UpdatedAt = SYSUTCDATETIME()
                            WHERE OutletId = @OutletId AND IsActive = 1;
                        END
                        ELSE
                        BEGIN
                            THROW 51006, 'Unsupported series type.', 1;
                        END

                        SET @Digits = CONVERT(NVARCHAR(20), @NextNumber);
                        SET @GeneratedNumber = CONCAT(@Prefix, '-', CASE
                            WHEN LEN(@Digits) >= @Padding THEN @Digits
                            ELSE RIGHT(REPLICATE('0', @Padding) + @Digits, @Padding)
                        END);

                        COMMIT TRANSACTION;

                        SELECT @GeneratedNumber AS GeneratedNumber;
                    END TRY
                    BEGIN CATCH
                        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
                        THROW;
                    END CATCH
                END;
                """);
        }
    }
}
